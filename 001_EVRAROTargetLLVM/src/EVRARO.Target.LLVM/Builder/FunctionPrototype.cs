/*
 * Declares an LLVM function that has a signature but no body, and records its parameters so that
 * callers can refer to them. The constructor calls the base class to declare the function, which
 * returns one passing type per parameter. Initialize then names each incoming LLVM argument and
 * wraps it in a CallParameter. Every member that would add code or values throws
 * NotSupportedException. The only state that changes after construction is the finished flag,
 * which Finish sets once, and attributes added through IAttributable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
	internal class FunctionPrototype : AbstractFunction, IFunction, IAttributable, IFinishable
	{
		/// <summary>
		/// When mangledName is omitted, the symbol name falls back to
		/// fullyQualifiedName.ToString().
		/// </summary>
		public FunctionPrototype(in FullyQualifiedName fullyQualifiedName,
			[CanBeNull] Parameter returnParameter,
			[NotNull, ItemNotNull] IReadOnlyList<Parameter> parameters,
			[NotNull] ILLVMTypeSystem typeSystem,
			LLVMModuleRef moduleRef,
			[CanBeNull] string? mangledName = null) : base(in fullyQualifiedName, mangledName ?? fullyQualifiedName.ToString(), typeSystem, moduleRef)
		{
			Initialize(returnParameter, parameters);
		}

		private void Initialize([CanBeNull] Parameter returnParameter,
			[NotNull, ItemNotNull] IReadOnlyList<Parameter> parameters)
		{
			// DeclareFunction returns the passing types in parameter order, so passingTypes[i]
			// belongs to parameters[i]. The loop below depends on that match.
			var passingTypes = DeclareFunction(returnParameter, parameters);

			// process returnType
			if (returnParameter != null!)
			{
				ReturnParameter = new CallParameter(returnParameter, 0, returnParameter.Type.AsLLVMType());
			}

			// process parameters
			for (var i = 0; i < parameters.Count; i++)
			{
				var parameter = parameters[i];
				var passingType = passingTypes[i];

				// The LLVM argument at position i gets the source parameter's name, so the emitted
				// IR shows readable argument names.
				var incoming = Ref.GetParam((uint)i);
				incoming.Name = parameter.Name;

				var callParameter = new CallParameter(parameter, (uint)i, passingType);
				// Parameters are keyed by name, so a second parameter with the same name replaces
				// the first entry.
				Parameters[parameter.Name] = callParameter;
				if (parameter.IsInstance)
				{
					// If more than one parameter is flagged IsInstance, the last one in the list
					// ends up as Instance.
					Instance = callParameter;
				}
			}
		}

		/// <summary>
		/// A prototype has no body, so this method and the nine below it always throw
		/// NotSupportedException.
		/// </summary>
		public IBasicBlockBuilder CreateBasicBlockBuilder()
		{
			throw new NotSupportedException("Cannot CreateBasicBlockBuilder in function prototype.");
		}

		public IBasicBlock CreateAssemblerBlock(string assembler)
		{
			throw new NotSupportedException("Cannot CreateAssemblerBlock in function prototype.");
		}

		public void AddBasicBlock(IBasicBlock basicBlock)
		{
			throw new NotSupportedException("Cannot AddBasicBlock in function prototype.");
		}

		public IValue CreateStaticNamedValue(string name, IType type, IInitializer? initializer = null)
		{
			throw new NotSupportedException("Cannot CreateStaticNamedValue in function prototype.");
		}

		public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer? initializer = null)
		{
			throw new NotSupportedException("Cannot CreateRetentiveNamedValue in function prototype.");
		}

		public IValue CreateImmediate(IType type, IReadOnlyList<byte> value)
		{
			throw new NotSupportedException("Cannot CreateImmediate in function prototype.");
		}

		public IValue CreateNamedValue(string name, IType type, IInitializer? initializer = null)
		{
			throw new NotSupportedException("Cannot CreateNamedValue in function prototype.");
		}

		public IValue CreateExternNamedValue(FullyQualifiedName name, IType type)
		{
			throw new NotSupportedException("Cannot CreateExternNamedValue in function prototype.");
		}

		public void SetValueInitializer(string name, IInitializer initializer)
		{
			throw new NotSupportedException("Cannot SetValueInitializer in function prototype.");
		}

		public IValue GetValue(string name)
		{
			throw new NotSupportedException("Cannot GetValue in function prototype.");
		}

		/// <summary>
		/// Finish can succeed only once; a second call throws instead of being ignored.
		/// </summary>
		public void Finish()
		{
			if (IsFinished)
			{
				throw new InvalidOperationException($"{nameof(FunctionPrototype)} '{Name}' is already finished.");
			}

			IsFinished = true;
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			// Returns LLVM's own text form of the function declaration.
			return Ref.ToString();
		}

		void IAttributable.AddAttribute(in Target.Builder.Itf.Attribute attribute)
		{
			// The explicit interface member forwards the attribute to the inherited AddAttribute.
			AddAttribute(in attribute);
		}
	}
}
