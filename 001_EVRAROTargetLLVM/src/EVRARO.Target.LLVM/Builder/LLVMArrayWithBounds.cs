/*
 * Builds a descriptor struct for an array whose bounds are known only at run time. The struct
 * reuses the layout of an LLVMArrayWithBoundsStat. FromArray turns a statically bounded array
 * global into two constant globals. The first is a table of per-dimension bounds, and the second
 * is a struct that points to the data and to that table.
 */
using System;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
	internal partial class LLVMArrayWithBounds : LLVMStruct
	{
		[NotNull]
		public static LLVMArrayWithBounds New(in FullyQualifiedName name, [NotNull] ILLVMType elementType, LLVMArrayWithBoundsStat staticType)
		{
			// The new type shares the static type's LLVM struct, its members and its default
			// initializer, and adds only the element type.
			return new LLVMArrayWithBounds(in name, elementType, staticType)
			{
				DefaultInitializer = staticType.DefaultInitializer,
			};
		}

		private LLVMArrayWithBounds(in FullyQualifiedName name, [NotNull] ILLVMType elementType, [NotNull] LLVMArrayWithBoundsStat staticType) : base(in name, staticType.Ref)
		{
			StaticType = staticType;
			ElementType = elementType;
			Members = staticType.Members;
		}

		[NotNull]
		public LLVMArrayWithBoundsStat StaticType { get; }

		[NotNull]
		public ILLVMType ElementType { get; }

		[NotNull]
		public LLVMStructField ArrayPtr => StaticType.ArrayPtr;

		[NotNull]
		public LLVMStructField NumBounds => StaticType.NumBounds;

		[NotNull]
		public LLVMStructField BoundsPtr => StaticType.BoundsPtr;

		/// <summary>
		/// Builds constant globals only: the CreateConst* casts are LLVM constant expressions, so
		/// arrayInstance has to be a constant such as a global. The field layout is read from
		/// unboundArray, not from this object.
		/// </summary>
		public LLVMValueRef FromArray(LLVMModuleRef module, ILLVMTypeSystem typeSystem, LLVMValueRef arrayInstance, [NotNull] LLVMArray boundArray, [NotNull] LLVMArrayWithBounds unboundArray)
		{
			var boundArrayElementsList = new LLVMValueRef[boundArray.DimensionCount];
			int i = 0;
			foreach (var dimension in boundArray.Dimensions)
			{
				// Each dimension becomes one {lower, upper, count} constant. Lower and upper are
				// sign-extended, so a lower bound of -1 stays -1 as an i32.
				boundArrayElementsList[i] = LLVMValueRef.CreateConstStruct(new[]
					{
						LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)dimension.Lower, true),
						LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)dimension.Upper, true),
						LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)dimension.CountOfElementsOfNextDimensions)
					},
					false);
				i++;
			}

			var boundsArray = LLVMValueRef.CreateConstArray(typeSystem.ArrayBoundsType.Ref(), boundArrayElementsList);
			var boundsTypeName = (FullyQualifiedName)"$bounds";
			// The bounds global gets an array type indexed 0..n-1. For a 2-dimensional array this
			// gives two entries, and numBounds becomes 2.
			var type = typeSystem.CreateArrayTypeBuilder(ref boundsTypeName, typeSystem.ArrayBoundsType).AddDimension(0, boundArrayElementsList.Length - 1).Build();
			// The global is named from the array instance's name. Names are therefore derived per
			// instance, and LLVM makes them unique if they collide.
			var boundsArrayGlobalVariable = module.AddGlobal(type.AsLLVMType().Ref, $"${arrayInstance.Name}_bounds");
			boundsArrayGlobalVariable.Initializer = boundsArray;

			var arrayPtrForStructType = unboundArray.ArrayPtr.Type.AsLLVMType().Ref;
			// The data pointer is cast to the ArrayPtr field's type, so arrays of any element type
			// fit the same descriptor.
			var arrayPtrWithCastToCorrectType = LLVMValueRef.CreateConstBitCast(arrayInstance, arrayPtrForStructType);

			var numBounds = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)boundArrayElementsList.Length);
			var boundsArrayGlobalVariableType = typeSystem.CreatePointerType(typeSystem.ArrayBoundsType);
			// The [n x bounds] global is cast to a plain pointer to one bounds struct, which is
			// the type of the $bounds field.
			var boundsPtrWithCorrectType = LLVMValueRef.CreateConstBitCast(boundsArrayGlobalVariable, boundsArrayGlobalVariableType.Ref);

			var newArrayInitializer = typeSystem.CreateStructuredTypeInitializer(unboundArray, new (FullyQualifiedName, IInitializer)[]
			{
				(unboundArray.ArrayPtr.FullyQualifiedName, new LLVMValueInitializer(arrayPtrWithCastToCorrectType)),
				(unboundArray.NumBounds.FullyQualifiedName, new LLVMValueInitializer(numBounds)),
				(unboundArray.BoundsPtr.FullyQualifiedName, new LLVMValueInitializer(boundsPtrWithCorrectType))
			});

			var unboundArrayGlobalVariable = module.AddGlobal(unboundArray.Ref, $"$arrayWithBounds_{arrayInstance.Name}");
			unboundArrayGlobalVariable.Initializer = ((LLVMValueInitializer)newArrayInitializer).InitialValue;

			// Returns the descriptor global, not the bounds table.
			return unboundArrayGlobalVariable;
		}
	}
}
