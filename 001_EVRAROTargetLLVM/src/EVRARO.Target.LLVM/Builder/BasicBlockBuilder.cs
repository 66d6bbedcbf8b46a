/*
 * Emits LLVM IR into one basic block of a function for a front end working through
 * IBasicBlockBuilder. It covers arithmetic, comparisons, conversions, assignments, direct, virtual
 * and intrinsic calls, member and array addressing, class and interface casts, and the branch and
 * return terminators. Most emitting methods run their work through Emit, which rejects a finished
 * block and moves the shared LLVMBuilderRef back to the end of this block first. Values arrive as
 * IValue wrappers (AllocaValue, RegisterValue, IoValue), and LoadValue and HandleImplicitDeref
 * turn them into loaded SSA values or addresses according to their flags. Scalar conversions come
 * from a lazily built table keyed by source and target type; BuildConvert handles every other
 * conversion case by case. After a goto, if/else or return the block is marked finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Builder.DebugInfo;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
	// https://llvm.org/docs/LangRef.html
	internal partial class BasicBlockBuilder : IBasicBlockBuilder
	{
		/// <summary>
		/// Set to true by CreateGoto, CreateIfThenElse and CreateReturn once they emit their
		/// terminator instruction. CheckFinished then makes Emit and SetCurrentInstructionLocation
		/// throw, so no instruction can be appended after that terminator. Nothing in this class
		/// resets it.
		/// </summary>
		private bool Finished { get; set; }

		/// <summary>
		/// Source of the helper function prototypes that many operations call instead of emitting
		/// inline instructions: signed division, modulo, pow, rotates, shifts, string copy and
		/// compare, byte swap, rounding, reference equality, dynamic casts and named intrinsics.
		/// </summary>
		[NotNull]
		private Intrinsics Intrinsics { get; }

		/// <summary>
		/// Maps a front-end label to its LLVM basic block. It is consulted only while emitting
		/// branches and switches, so every label targeted there must already resolve to a block by
		/// that time.
		/// </summary>
		[NotNull]
		private Func<ILabel, LLVMBasicBlockRef> Label2Bb { get; }

		/// <summary>
		/// Optional debug-info helper. When it is null, SetCurrentInstructionLocation still
		/// performs the finished check but records nothing.
		/// </summary>
		[CanBeNull]
		private BasicBlockDIBuilder DiBuilder { get; }
		/// <summary>
		/// Supplies the LLVM type instances that key the conversion table, plus the pointer,
		/// byte-pointer and array types built during emission. Table lookups depend on these
		/// instances matching the types callers pass in.
		/// </summary>
		[NotNull]
		private ILLVMTypeSystem TypeSystem { get; }

		/// <summary>
		/// The owning function. Its entry block receives every alloca made by CreateValue, its
		/// return parameter decides what CreateReturn emits, and it hosts the static named values
		/// that ToArrayWithBounds creates. Its debug-info handle decides whether debug locations
		/// are saved and restored.
		/// </summary>
		[NotNull]
		private Function Function { get; }

		/// <summary>
		/// Filled on the first call to Build and returned unchanged by every later call.
		/// </summary>
		private IBasicBlock CachedBasicBlock { get; set; }
		/// <summary>
		/// The IR builder handle. ActivateBasicBlock moves its insertion point to this block, and
		/// CreateValue moves it to the entry block for a moment. Instructions land wherever it
		/// currently points, so an emission that bypasses Emit goes to whatever block was
		/// positioned last.
		/// </summary>
		private LLVMBuilderRef Builder { get; }

		/// <summary>
		/// Stores the dependencies without emitting any IR. The conversion table is only wrapped in
		/// a Lazy here, because its entries are lambdas that capture this instance's Builder and
		/// TypeSystem and are needed only when a conversion happens.
		/// </summary>
		public BasicBlockBuilder(LLVMBuilderRef builder, LLVMBasicBlockRef @ref, [NotNull] ILLVMTypeSystem typeSystem, [NotNull] ILabel label, [NotNull] Function function, [NotNull] Intrinsics intrinsics, [NotNull] Func<ILabel, LLVMBasicBlockRef> label2bb, [CanBeNull] BasicBlockDIBuilder diBuilder)
		{
			this.Builder = builder;
			this.Ref = @ref;
			this.TypeSystem = typeSystem;
			this.Label = label;
			this.Function = function;
			this.Intrinsics = intrinsics;
			this.Label2Bb = label2bb;
			this.DiBuilder = diBuilder;

			// InitializeConvertTable runs the first time BuildConvert reads ConvertTable.Value;
			// later conversions reuse the same dictionaries.
			this.ConvertTable = new Lazy<IDictionary<ILLVMType, IDictionary<ILLVMType, ConvertFunc>>>(InitializeConvertTable);
		}

		/// <summary>
		/// The LLVM block this builder appends to. ActivateBasicBlock positions at its end, and
		/// CreateValue returns to its end after placing an alloca.
		/// </summary>
		public LLVMBasicBlockRef Ref { get; }
		public ILabel Label { get; }

		/// <summary>
		/// Creates no instruction and does not go through Emit, so the finished check does not
		/// apply here.
		/// </summary>
		public IValue CreateNullValue(IType type)
		{
			return RegisterValue.Null(type);
		}

		/// <summary>
		/// Integer types get an add and float types an fadd through BinOpWithCheckedNumType; any
		/// other type throws. CreateArrayAccess also calls this to accumulate a flattened element
		/// index.
		/// </summary>
		public IValue CreateAdd(IType type, IValue lhs, IValue rhs)
		{
			// Emit positions the builder before the lambda runs, so the operand loads that
			// BinOpWithCheckedNumType performs land in this block, ahead of the add.
			return Emit(delegate ()
			{
				return BinOpWithCheckedNumType(type, lhs, rhs, Builder.BuildAdd, Builder.BuildFAdd);
			});
		}

		/// <summary>
		/// Chooses sub for integers and fsub for floats. ConvertAndNormalizeIndex calls this to
		/// subtract an array dimension's lower bound from an index.
		/// </summary>
		public IValue CreateSub(IType type, IValue lhs, IValue rhs)
		{
			return Emit(delegate ()
			{
				return BinOpWithCheckedNumType(type, lhs, rhs, Builder.BuildSub, Builder.BuildFSub);
			});
		}

		/// <summary>
		/// Chooses mul for integers and fmul for floats. CreateArrayAccess calls this to scale a
		/// normalized index by the element count of the following dimensions.
		/// </summary>
		public IValue CreateMul(IType type, IValue lhs, IValue rhs)
		{
			return Emit(delegate ()
			{
				return BinOpWithCheckedNumType(type, lhs, rhs, Builder.BuildMul, Builder.BuildFMul);
			});
		}

		/// <summary>
		/// Signed integer division calls an SDiv helper from Intrinsics, unsigned integers use
		/// udiv, and floats use fdiv. BinOpWithCheckedNumType tests for float before integer, so a
		/// float type reaches fdiv on either branch.
		/// </summary>
		public IValue CreateDiv(IType type, IValue lhs, IValue rhs)
		{
			return Emit(delegate ()
			{
				if (type.AsLLVMType().IsSigned)
				{
					// Adapts a helper call to the BinOperation shape. BinOpWithCheckedNumType has
					// already loaded both operands, so they are rewrapped as plain RegisterValues
					// of the operand type for CreateCall, and the call result's LLVM value is
					// returned. The name argument is not used.
					return BinOpWithCheckedNumType(type, lhs, rhs, delegate (LLVMValueRef lhsRef, LLVMValueRef rhsRef, ReadOnlySpan<char> name)
					{
						return CreateCall(Intrinsics.GetSDiv(type.AsLLVMType()), new[] { new Argument("lhs", new RegisterValue(lhsRef, type.AsLLVMType())), new Argument("rhs", new RegisterValue(rhsRef, type.AsLLVMType())) }).Ref();
					}, Builder.BuildFDiv);
				}
				else
				{
					return BinOpWithCheckedNumType(type, lhs, rhs, Builder.BuildUDiv, Builder.BuildFDiv);
				}
			});
		}

		/// <summary>
		/// Only integer types are accepted; any other type throws inside Emit before an instruction
		/// is built. The modulo is a call to a helper chosen per type.
		/// </summary>
		public IValue CreateMod(IType type, IValue lhs, IValue rhs)
		{
			return Emit(delegate ()
			{
				if (!type.AsLLVMType().IsInteger)
				{
					throw new BuilderException("Mod is only supported for integer types!");
				}

				// lhs and rhs are passed unloaded, so GetArgumentValues loads them or takes their
				// addresses according to the helper's parameter passing.
				return CreateCall(Intrinsics.GetMod(type.AsLLVMType()), new[] { new Argument("lhs", lhs), new Argument("rhs", rhs) });
			});
		}

		/// <summary>
		/// Raises lhs to the power rhs through a pow helper typed on resultType. An integer
		/// exponent is converted to the result float type with sitofp or uitofp depending on its
		/// signedness. A float exponent of a different type goes through an fp cast, and one of
		/// equal type is passed unchanged.
		/// </summary>
		public IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs)
		{
			return Emit(delegate ()
			{
				// The exponent is loaded first so the conversions work on its value rather than on
				// its storage.
				var rightRef = LoadValue(rhs);
				if (rhsType.IsInteger())
				{
					if (rhsType.IsSigned())
					{
						rightRef = Builder.BuildSIToFP(rightRef, resultType.Ref(), "");
					}
					else
					{
						rightRef = Builder.BuildUIToFP(rightRef, resultType.Ref(), "");
					}
				}
				else if (!rhsType.Equals(resultType))
				{
					rightRef = Builder.BuildFPCast(rightRef, resultType.Ref());
				}
				// The base is passed as it arrives and is loaded by GetArgumentValues. The
				// exponent is wrapped in a RegisterValue around the converted SSA value.
				return CreateCall(Intrinsics.GetPow(resultType.AsLLVMType(), resultType.AsLLVMType()), new[] { new Argument("Val", lhs), new Argument("power", new RegisterValue(rightRef, rhsType.AsLLVMType())) });
			});
		}

		/// <summary>
		/// Matches the signature of LLVMBuilderRef methods such as BuildAdd and BuildFSub, so those
		/// can be passed as method groups.
		/// </summary>
		private delegate LLVMValueRef BinOperation(LLVMValueRef lhs, LLVMValueRef rhs, ReadOnlySpan<char> name);

		/// <summary>
		/// Loads both operands and applies funcReal for any float type or funcInt for integer
		/// types, wrapping the result as a RegisterValue of type. Pointers, strings and structs
		/// fall through to the exception. The empty name lets LLVM number the result itself.
		/// </summary>
		private IValue BinOpWithCheckedNumType(IType type, IValue lhs, IValue rhs, BinOperation funcInt, BinOperation funcReal)
		{
			// The float check comes first, so a type that is both float and signed never reaches
			// funcInt.
			if (type.IsAnyFloat())
			{
				return new RegisterValue(funcReal(LoadValue(lhs), LoadValue(rhs), ReadOnlySpan<char>.Empty), type.AsLLVMType());
			}

			if (type.IsInteger())
			{
				var lhsRef = LoadValue(lhs);
				var rhsRef = LoadValue(rhs);
				return new RegisterValue(funcInt(lhsRef, rhsRef, ReadOnlySpan<char>.Empty), type.AsLLVMType());
			}
			throw new BuilderException("Only integer and float/double is supported for binary operation!");
		}

		/// <summary>
		/// Takes the target type first and the source type second, while BuildConvert takes them
		/// the other way round.
		/// </summary>
		public IValue CreateConvert(IType toType, IType fromType, IValue fromValue)
		{
			return Emit(delegate ()
			{
				return BuildConvert(fromType.AsLLVMType(), toType.AsLLVMType(), fromValue);
			});
		}

		/// <summary>
		/// Passes the loaded input as both argument a and argument b of the rotate helper. The
		/// count, zero-extended to the input width, goes in argument c. GetRotateShiftParams
		/// rejects a count wider than the input before any instruction is emitted.
		/// </summary>
		public IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
		{
			return Emit(delegate ()
			{
				GetRotateShiftParams(inputType, inputValue, countType, countValue, out ILLVMType type, out LLVMValueRef cntValue, out LLVMValueRef inValue);
				return CreateCall(Intrinsics.GetRotateLeft(type), new[] { new Argument("a", new RegisterValue(inValue, type)), new Argument("b", new RegisterValue(inValue, type)), new Argument("c", new RegisterValue(cntValue, type)) });
			});
		}

		/// <summary>
		/// Same argument layout as CreateRotateLeft, with the right-rotate helper for the input
		/// type.
		/// </summary>
		public IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
		{
			return Emit(delegate ()
			{
				GetRotateShiftParams(inputType, inputValue, countType, countValue, out ILLVMType type, out LLVMValueRef cntValue, out LLVMValueRef inValue);
				return CreateCall(Intrinsics.GetRotateRight(type), new[] { new Argument("a", new RegisterValue(inValue, type)), new Argument("b", new RegisterValue(inValue, type)), new Argument("c", new RegisterValue(cntValue, type)) });
			});
		}

		/// <summary>
		/// The shift helper receives the loaded input as value and the count, zero-extended to the
		/// input width, as count.
		/// </summary>
		public IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
		{
			return Emit(delegate ()
			{
				GetRotateShiftParams(inputType, inputValue, countType, countValue, out ILLVMType type, out LLVMValueRef cntValue, out LLVMValueRef inValue);
				return CreateCall(Intrinsics.GetShiftLeft(type), new[] { new Argument("value", new RegisterValue(inValue, type)), new Argument("count", new RegisterValue(cntValue, type)) });
			});
		}

		/// <summary>
		/// Same argument preparation as CreateShiftLeft, with the right-shift helper.
		/// </summary>
		public IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
		{
			return Emit(delegate ()
			{
				GetRotateShiftParams(inputType, inputValue, countType, countValue, out ILLVMType type, out LLVMValueRef cntValue, out LLVMValueRef inValue);
				return CreateCall(Intrinsics.GetShiftRight(type), new[] { new Argument("value", new RegisterValue(inValue, type)), new Argument("count", new RegisterValue(cntValue, type)) });
			});
		}

		/// <summary>
		/// Checks first that the callee has an instance parameter whose passing type points to a
		/// struct with a vtable holder. It then loads the vtable pointer stored at the start of the
		/// object and indexes the vtable member array by the callee's slot. The loaded entry is
		/// cast to the callee's function type and called. Every failed check throws
		/// BuilderException.
		/// </summary>
		public IValue CreateVirtualCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments)
		{
			// An IFunction that is not an AbstractFunction makes this cast throw
			// InvalidCastException.
			var callee = (AbstractFunction)calledFunction;

			if (callee.Instance == null)
			{
				throw new BuilderException($"Virtual function call to '{callee.Name}' with no instance argument in '{Function.Name}'.");
			}

			// The match fails both when the passing type is not an LLVMPointer, because the as
			// operator then yields null, and when its pointee is not an LLVMStruct.
			if (!((callee.Instance.Value.PassingType as LLVMPointer)?.PointeeType is LLVMStruct classType))
			{
				throw new BuilderException($"Instance argument is no class type '{callee.Instance.Value.Type.Name}' in '{Function.Name}'.");
			}

			if (!(classType.VTableHolder is IVTableHolder vTableHolder))
			{
				throw new BuilderException($"No vTable in call to '{callee.Name}' with no instance argument in '{Function.Name}'.");
			}

			return Emit(delegate ()
			{
				// ToArray forces all argument loads to be emitted now, before the vtable lookup
				// and the call. The first argument in the given order is taken as the object
				// pointer.
				var args = GetArgumentValues(arguments, callee).ToArray();
				var thisValue = args[0];

				// Takes field 0 of the object, reinterprets it as a pointer to i8*, and loads it,
				// which yields the stored vtable pointer whatever type field 0 is declared with.
				// That pointer is then cast to the vtable struct type.
				var classInstAddr = Builder.BuildStructGEP(thisValue, 0);
				var classInstAddrInt8Ptr = Builder.BuildBitCast(classInstAddr, TypeSystem.CreatePointerType(TypeSystem.CreateBytePtr()).Ref());
				var vTablePointerPointer = Builder.BuildLoad(classInstAddrInt8Ptr);
				var vTableInstPtr = Builder.BuildPointerCast(vTablePointerPointer, TypeSystem.CreatePointerType(vTableHolder.Type).Ref());
				var vTable = vTableHolder.VTableMember;
				// Gives the address of the function array inside the vtable struct;
				// CreateArrayAccess indexes it next.
				var memberAccess = CreateMemberAccess(vTableHolder.Type, new RegisterValue(vTableInstPtr), vTable.Name);

				// A negative index means the callee has no slot in this vtable. The check runs
				// inside Emit, after the loads above are already emitted.
				int funcIdx = vTableHolder.VTable.GetIndex(callee);
				if (funcIdx < 0)
				{
					throw new BuilderException($"Virtual call to non virtual function '{callee.Name}' in '{Function.Name}'.");
				}

				// The slot becomes an i32 constant. Like any array index, CreateArrayAccess
				// subtracts the array's lower bound from it.
				var funcIdxRef = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)funcIdx);
				var arrayAccess = CreateArrayAccess(vTable.Type, memberAccess, new[] { ((IType)TypeSystem.Int32, (IValue)new RegisterValue(funcIdxRef)) }).Ref();
				var value = Builder.BuildLoad(arrayAccess);

				// The loaded entry is cast to the callee's own function type, and the object
				// pointer to the instance parameter's passing type. The call then type-checks
				// against this callee's signature, whatever slot type the vtable declares.
				var fnPtr = Builder.BuildBitCast(value, callee.Ref.TypeOf);
				args[0] = Builder.BuildBitCast(args[0], callee.Instance.Value.PassingType.Ref());
				var retVal = Builder.BuildCall(fnPtr, args);
				return CreateReturnValue(callee, retVal);
			});
		}

		/// <summary>
		/// Emits a direct call to the callee's LLVM function. Intrinsic and helper calls elsewhere
		/// in this class also come through here. Arguments are materialized in the given order
		/// before the call instruction is built.
		/// </summary>
		public IValue CreateCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments)
		{
			return Emit(delegate ()
			{
				var callee = (AbstractFunction)calledFunction;
				var args = GetArgumentValues(arguments, callee).ToArray();
				var retVal = Builder.BuildCall(callee.Ref, args);
				return CreateReturnValue(callee, retVal);
			});
		}

		/// <summary>
		/// Returns null for callees without a return parameter. Pointer results become
		/// reference-semantic RegisterValues, so LoadValue hands them back as they are instead of
		/// loading through them. Non-scalar results are stored into a fresh alloca so callers get
		/// addressable storage. Scalars are returned as plain RegisterValues.
		/// </summary>
		[CanBeNull]
		private IValue CreateReturnValue([NotNull] AbstractFunction callee, LLVMValueRef retVal)
		{
			if (callee.ReturnParameter == null)
			{
				return null;
			}
			else
			{
				ILLVMType returnType = callee.ReturnParameter.Value.Parameter.Type.AsLLVMType();
				if (returnType is LLVMPointer)
				{
					return new RegisterValue(retVal, returnType, true);
				}
				else
				{
					if (!returnType.IsScalar)
					{
						// CreateValue places the alloca in the entry block and moves the builder
						// back to the end of this block, so the store that follows lands after the
						// call.
						var storage = (LLVMValue)CreateValue(returnType);
						Builder.BuildStore(retVal, storage.Ref);
						return storage;
					}
					else
					{
						return new RegisterValue(retVal, returnType);
					}
				}
			}
		}

		/// <summary>
		/// An iterator that yields one LLVM value per argument. Its loads and casts are emitted
		/// only while it is enumerated, at the builder's current position. Each argument is matched
		/// by parameter name, not by position. String parameters get the string's address cast to a
		/// pointer to its element type. By-value output and copy-in-out parameters get addresses,
		/// and by-value inputs get loaded values. By-reference parameters need an addressable
		/// value.
		/// </summary>
		[NotNull]
		private IEnumerable<LLVMValueRef> GetArgumentValues([NotNull] IEnumerable<Argument> arguments, [NotNull] AbstractFunction callee)
		{
			foreach (Argument arg in arguments)
			{
				var param = callee.GetParameter(arg.ParameterName);
				// Every argument value must derive from LLVMValue; any other IValue throws
				// InvalidCastException here.
				var value = (LLVMValue)arg.Value;

				if (param.Parameter.Type is LLVMString stringType)
				{
					var implDeref = HandleImplicitDeref(value);
					// String arguments skip the passing and direction checks below: the callee
					// receives a pointer to the first character position.
					yield return Builder.BuildPointerCast(implDeref, LLVMTypeRef.CreatePointer(stringType.ElementType.Ref(), 0));
				}
				else
				{
					switch (param.Passing)
					{
						case ParameterPassing.None:
						case ParameterPassing.ByValue:
						{
							// Output and copy-in-out parameters need an address for the callee to
							// write back into. HandleImplicitDeref supplies it, loading once if
							// the value holds a pointer to the real storage.
							if (param.Direction == ParameterDirection.Output || param.Direction == ParameterDirection.CopyInOut)
							{
								yield return HandleImplicitDeref(value);
							}
							else
							{
								// A reference-semantic value already stands for the thing to pass,
								// so its Ref goes through unloaded. Other input values are loaded
								// by LoadValue, which also resolves IoValue reads, bit extraction
								// and byte swaps.
								if (value.UseReferenceSemantic)
								{
									yield return value.Ref();
								}
								else
								{
									yield return LoadValue(value);
								}
							}

							break;
						}
						case ParameterPassing.ByReference:
						{
							// Accepts allocas and any register whose LLVM type is a pointer, even
							// one not flagged as a pointer value. Everything else cannot be passed
							// by reference and throws.
							if (value is AllocaValue || value is RegisterValue rv && rv.Ref().TypeOf.IsPointer())
							{
								yield return HandleImplicitDeref(value);
							}
							else
							{
								throw new BuilderException($"Building a call with passing kind {param.Passing} for {value} is not possible. It is not a reference type!");
							}

							break;
						}
						default:
							throw new BuilderException($"Unhandled parameter passing kind {param.Passing}");
					}
				}
			}
		}

		/// <summary>
		/// Handles three kinds of assignment. Strings are copied by a string-copy helper chosen by
		/// character kind. IoValue targets are written through a setter intrinsic chosen by the
		/// target's bit width: 1, 8, 16, 32 or 64, with any other width throwing. All other targets
		/// get a store of the loaded source into the target address, with bit-field and byte-order
		/// adjustments for allocas.
		/// </summary>
		public void CreateAssign(IType type, IValue target, IValue source)
		{
			Emit(delegate ()
			{
				if (type is LLVMString stringType)
				{
					// Both target and source go to the copy helper unloaded; GetArgumentValues
					// turns them into string element pointers.
					var cpStringWithIntrinsic = Intrinsics.GetStringCopy(stringType.IsChar);
					CreateCall(cpStringWithIntrinsic, new[] { new Argument("dest", target), new Argument("src", source) });
				}
				else
				{
					// LoadValue can itself emit instructions, such as a getter call when the
					// source is an IoValue, so this happens before any store is built.
					var sourceRef = LoadValue(source);
					if (target is IoValue symIoAcc)
					{
						// The source goes to the setter unloaded, so GetArgumentValues loads it
						// according to the setter's value parameter.
						Argument[] argumentsArray = {
							new Argument("symbolName", symIoAcc.Identifier),
							new Argument("value", source)
						};

						switch (symIoAcc.Type.Ref().IntWidth)
						{
							case 1:
								CreateIntrinsicCall("ax_setBoolValue", argumentsArray);
								break;
							case 8:
								CreateIntrinsicCall("ax_setByteValue", argumentsArray);
								break;
							case 16:
								CreateIntrinsicCall("ax_setWordValue", argumentsArray);
								break;
							case 32:
								CreateIntrinsicCall("ax_setDWordValue", argumentsArray);
								break;
							case 64:
								CreateIntrinsicCall("ax_setLWordValue", argumentsArray);
								break;
							default:
								throw new BuilderException($"Unknown bit width in SymbolicIoAccess read access: {symIoAcc.Type.Ref().IntWidth}.");
						}
					}
					else
					{
						LLVMValueRef targetRef;
						switch (target)
						{
							case AllocaValue allocaValue:
							{
								targetRef = HandleImplicitDeref(allocaValue);
								// For a big-endian alloca, a one-bit source is merged into the
								// current word at BitOffset. A wider source is byte-swapped before
								// the store, so memory receives the swapped order that LoadValue
								// undoes on reading.
								if (allocaValue.UseBigEndian)
								{
									if (sourceRef.TypeOf.IntWidth == 1)
									{
										var currentTargetRef = Builder.BuildLoad(targetRef);
										sourceRef = SetBit(sourceRef, currentTargetRef, allocaValue.BitOffset);
									}
									else
									{
										// SwapBytes returns 8-bit values unchanged, since a single
										// byte has nothing to swap.
										sourceRef = SwapBytes(sourceRef);
									}
								}
								else if (allocaValue.BitOffset > -1)
								{
									// A BitOffset of -1 marks a whole value, and anything above
									// addresses one bit. Reading the current word and merging
									// keeps its other bits: target 0b1010 with source 1 at offset
									// 2 stores 0b1110.
									var currentTargetRef = Builder.BuildLoad(targetRef);
									sourceRef = SetBit(sourceRef, currentTargetRef, allocaValue.BitOffset);
								}

								break;
							}
							default:
							{
								// A register target must be flagged as a pointer value; its Ref is
								// the address that receives the store. A non-pointer register and
								// any other value kind both throw.
								if (target is RegisterValue rv)
								{
									if (rv.IsPointerValue)
									{
										targetRef = rv.Ref();
									}
									else
									{
										throw new BuilderException("Cannot assign to non pointer value");
									}
								}
								else
								{
									throw new BuilderException("Cannot assign to non pointer value");
								}

								break;
							}
						}

						// For non-i1 variables the target's pointee type must equal the variable's
						// LLVM type. A boolean assignment skips the check, because a bit-field
						// store writes the whole word SetBit produced, whose type differs from i1.
						LLVMTypeRef varType = type.AsLLVMType().Ref();
						if (varType.IntWidth != 1)
						{
							if (targetRef.TypeOf.ElementType != varType)
							{
								throw new BuilderException("Unhandled hard error: type of target differs in type of the variable that has to be assigned.");
							}
						}

						// Stores the adjusted source, which may be a merged word or swapped bytes,
						// into the resolved address.
						Builder.BuildStore(sourceRef, targetRef);
					}
				}
			});
		}

		/// <summary>
		/// Bitwise or of the loaded operands, typed as type. The operand types are not checked
		/// here, so LLVM's requirement of matching integer types applies.
		/// </summary>
		public IValue CreateOr(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => new RegisterValue(Builder.BuildOr(LoadValue(lhs), LoadValue(rhs)), type.AsLLVMType()));
		}

		/// <summary>
		/// Bitwise and of the loaded operands, typed as type. On i1 booleans this acts as a logical
		/// and.
		/// </summary>
		public IValue CreateAnd(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => new RegisterValue(Builder.BuildAnd(LoadValue(lhs), LoadValue(rhs)), type.AsLLVMType()));
		}

		/// <summary>
		/// LLVM's not is an xor with all ones, so on an i1 boolean it is a logical negation, and
		/// 0x0F in 8 bits becomes 0xF0.
		/// </summary>
		public IValue CreateBitwiseNegation(IType type, IValue lhs)
		{
			return Emit(() => new RegisterValue(Builder.BuildNot(LoadValue(lhs)), type.AsLLVMType()));
		}

		/// <summary>
		/// Null arguments throw before Emit. The result is the operand's storage address, after one
		/// load if the operand is flagged for implicit dereference. Marking it reference-semantic
		/// makes later LoadValue calls return the address itself.
		/// </summary>
		public IValue CreateAddressOf(IType type, IValue operand)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			if (operand == null)
			{
				throw new ArgumentNullException(nameof(operand));
			}

			// The address is computed only after Emit has positioned the builder, so any
			// implicit-dereference load lands in this block.
			return Emit(() => new RegisterValue(HandleImplicitDeref(operand), type.AsLLVMType(), true));
		}

		/// <summary>
		/// Null arguments throw before Emit. The operand goes through one LoadValue: a
		/// pointer-valued register or an alloca is loaded, while a reference-semantic register
		/// comes back as it is. The result is typed as type.
		/// </summary>
		public IValue CreateDereference(IType type, IValue operand)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			if (operand == null)
			{
				throw new ArgumentNullException(nameof(operand));
			}

			return Emit(() => new RegisterValue(LoadValue(operand), type.AsLLVMType()));
		}

		/// <summary>
		/// Bitwise xor of the loaded operands, typed as type.
		/// </summary>
		public IValue CreateXOr(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => new RegisterValue(Builder.BuildXor(LoadValue(lhs), LoadValue(rhs)), type.AsLLVMType()));
		}

		/// <summary>
		/// CreateCmp chooses the comparison form from the operand type; the result is typed
		/// TypeSystem.Bool.
		/// </summary>
		public IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.EQ, type, lhs, rhs));
		}

		/// <summary>
		/// Allocates storage for type and initializes it from the type's default initializer. That
		/// initializer must be an LLVMValueInitializer, or the cast throws.
		/// </summary>
		public IValue CreateValue(IType type)
		{
			return CreateValue(type.AsLLVMType(), ((LLVMValueInitializer)type.DefaultInitializer).InitialValue);
		}

		/// <summary>
		/// Every alloca goes at the end of the function's entry block instead of this block, so the
		/// entry block, which runs once per call, holds all the storage even when this block sits
		/// in a loop. If initializer is set, a store of it follows the alloca in the entry block.
		/// The insertion point then returns to the end of this block.
		/// </summary>
		private IValue CreateValue(ILLVMType type, LLVMValueRef initializer = default)
		{
			return Emit(delegate
			{
				// The current debug location is saved only when the function has debug info. It is
				// cleared so the alloca carries no source location.
				var currentLocation = default(LLVMValueRef);
				if (Function.DebugInfo.Handle != IntPtr.Zero)
				{
					currentLocation = Builder.CurrentDebugLocation;
					SetCurrentDebugLocation(default);
				}

				Builder.PositionAtEnd(Function.Ref.EntryBasicBlock);
				var allocaRef = Builder.BuildAlloca(type.Ref());

				// A default initializer, and one with a null handle, both skip the store, leaving
				// the storage uninitialized.
				if (initializer != default && initializer.Handle != IntPtr.Zero)
				{
					Builder.BuildStore(initializer, allocaRef);
				}

				// The saved location is restored only when one was saved, so a block without a
				// location stays without one.
				if (Function.DebugInfo.Handle != IntPtr.Zero && currentLocation != default)
				{
					SetCurrentDebugLocation(currentLocation);
				}

				// Returning to the end of this block means instructions emitted after CreateValue
				// continue where they would have gone without the detour.
				Builder.PositionAtEnd(Ref);

				return new AllocaValue(allocaRef, type);
			});
		}

		public IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.NE, type, lhs, rhs));
		}

		public IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.GT, type, lhs, rhs));
		}

		public IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.GTE, type, lhs, rhs));
		}

		public IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.LT, type, lhs, rhs));
		}

		public IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs)
		{
			return Emit(() => CreateCmp(CmpMapping.LTE, type, lhs, rhs));
		}

		/// <summary>
		/// Comparison kinds independent of any operand type; GetFCmpPredicate and GetICmpPredicate
		/// map them to LLVM predicates.
		/// </summary>
		private enum CmpMapping
		{
			EQ,
			NE,
			GT,
			LT,
			GTE,
			LTE,
		}

		/// <summary>
		/// Returns only ordered predicates, so any comparison with a NaN operand is false,
		/// including not-equal (ONE).
		/// </summary>
		private LLVMRealPredicate GetFCmpPredicate(CmpMapping cmpMapping)
		{
			switch (cmpMapping)
			{
				case CmpMapping.EQ:
					return LLVMRealPredicate.LLVMRealOEQ;
				case CmpMapping.GT:
					return LLVMRealPredicate.LLVMRealOGT;
				case CmpMapping.GTE:
					return LLVMRealPredicate.LLVMRealOGE;
				case CmpMapping.LT:
					return LLVMRealPredicate.LLVMRealOLT;
				case CmpMapping.LTE:
					return LLVMRealPredicate.LLVMRealOLE;
				case CmpMapping.NE:
					return LLVMRealPredicate.LLVMRealONE;
				default:
					throw new BuilderException("Could not get the fcmp predicate.");
			}
		}

		/// <summary>
		/// Equality predicates do not depend on sign; orderings pick signed or unsigned predicates
		/// from type. For 8-bit operands 0xFF and 0x01, SGT is false (−1 &gt; 1) but UGT is true
		/// (255 &gt; 1).
		/// </summary>
		private static LLVMIntPredicate GetICmpPredicate(CmpMapping cmpMapping, IType type)
		{
			switch (cmpMapping)
			{
				case CmpMapping.EQ:
					return LLVMIntPredicate.LLVMIntEQ;
				case CmpMapping.GT:
					return type.IsSigned() ? LLVMIntPredicate.LLVMIntSGT : LLVMIntPredicate.LLVMIntUGT;
				case CmpMapping.GTE:
					return type.IsSigned() ? LLVMIntPredicate.LLVMIntSGE : LLVMIntPredicate.LLVMIntUGE;
				case CmpMapping.LT:
					return type.IsSigned() ? LLVMIntPredicate.LLVMIntSLT : LLVMIntPredicate.LLVMIntULT;
				case CmpMapping.LTE:
					return type.IsSigned() ? LLVMIntPredicate.LLVMIntSLE : LLVMIntPredicate.LLVMIntULE;
				case CmpMapping.NE:
					return LLVMIntPredicate.LLVMIntNE;
				default:
					throw new BuilderException("Could not get the icmp predicate.");
			}
		}

		/// <summary>
		/// Checks operand types in this order: float, integer, string, then pointer. Floats and
		/// integers compare their loaded values directly. Strings compare a helper's result against
		/// 0. Interface pointers compare a reference-equality helper's result against 1.
		/// Bounded-array pointers use a comparison helper's result, and other pointers use an icmp
		/// of the loaded addresses. Any other type throws.
		/// </summary>
		private IValue CreateCmp(CmpMapping cmpMapping, IType type, IValue lhs, IValue rhs)
		{
			if (type.AsLLVMType().IsAnyFloat())
			{
				return new RegisterValue(Builder.BuildFCmp(GetFCmpPredicate(cmpMapping), LoadValue(lhs), LoadValue(rhs)), TypeSystem.Bool);
			}
			else if (type.IsInteger())
			{
				return new RegisterValue(Builder.BuildICmp(GetICmpPredicate(cmpMapping, type), LoadValue(lhs), LoadValue(rhs)), TypeSystem.Bool);
			}

			if (type is LLVMString stringType)
			{
				var cmpStringWithIntrinsic = Intrinsics.GetStringCompare(stringType.IsChar);
				// The operands go to the string-compare helper unloaded, so GetArgumentValues
				// passes them as character pointers. The helper's integer result is then compared
				// with 0 using the predicate chosen for TypeSystem.Int32.
				var callResult = CreateCall(cmpStringWithIntrinsic, new[] { new Argument("op1", lhs), new Argument("op2", rhs) });
				var zeroValue = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, 0);
				return new RegisterValue(Builder.BuildICmp(GetICmpPredicate(cmpMapping, TypeSystem.Int32), callResult.Ref(), zeroValue), TypeSystem.Bool);
			}

			if (!(type is LLVMPointer pointerType))
			{
				throw new BuilderException($"Could not create a cmp for value type {type.Name}");
			}

			// Both loaded interface pointers are reinterpreted as i8** before the
			// reference-equality helper is called directly, bypassing GetArgumentValues.
			if (pointerType.PointeeType is LLVMInterfaceDescriptor)
			{
				var int8PtrType = TypeSystem.CreateBytePtr();
				var int8PtrToInt8PtrType = TypeSystem.CreatePointerType(int8PtrType);
				var lhsRef = Builder.BuildBitCast(LoadValue(lhs), int8PtrToInt8PtrType.Ref());
				var rhsRef = Builder.BuildBitCast(LoadValue(rhs), int8PtrToInt8PtrType.Ref());
				var referenceEqualsFunc = Intrinsics.GetReferenceEquals4Interfaces();
				var callRef = Builder.BuildCall(referenceEqualsFunc.Ref, new[] { lhsRef, rhsRef });
				var cmpPredicate = GetICmpPredicate(cmpMapping, type);
				// icmp needs two operands of one type, so the helper's result must be i16 to match
				// the i16 constant 1 used here.
				var icmpRef = Builder.BuildICmp(cmpPredicate, callRef, LLVMValueRef.CreateConstInt(LLVMTypeRef.Int16, 1));
				return new RegisterValue(icmpRef, TypeSystem.Bool);
			}
			else if (pointerType.PointeeType is LLVMArrayWithBounds)
			{
				// The loaded bounded-array pointers go directly to the comparison helper, whose
				// result is returned as it is, or negated with not for NE. These RegisterValues
				// are created without an IType.
				var lhsRef = LoadValue(lhs);
				var rhsRef = LoadValue(rhs);
				var cmpArrayWithBoundsFunc = Intrinsics.GetOrDeclareCmpArrayWithBounds();
				var callRef = Builder.BuildCall(cmpArrayWithBoundsFunc.Ref, new[] { lhsRef, rhsRef });

				if (cmpMapping == CmpMapping.NE)
				{
					return new RegisterValue(Builder.BuildNot(callRef));
				}
				else
				{
					return new RegisterValue(callRef);
				}
			}
			else
			{
				// Remaining pointers compare their loaded addresses with an icmp, using predicates
				// chosen from the pointer type.
				return new RegisterValue(Builder.BuildICmp(GetICmpPredicate(cmpMapping, type), LoadValue(lhs), LoadValue(rhs)), TypeSystem.Bool);
			}
		}

		/// <summary>
		/// Called by ActivateBuilder and SetCurrentInstructionLocation; any attempt to work on a
		/// block whose terminator is already emitted throws.
		/// </summary>
		private void CheckFinished()
		{
			if (Finished)
			{
				throw new BuilderException("basic block already finished");
			}
		}

		/// <summary>
		/// Prepares the shared operands for rotates and shifts. The count may not be wider than the
		/// input: an 8-bit count with a 32-bit input is zero-extended to i32, while a 64-bit count
		/// with a 32-bit input throws before any instruction is emitted. The count is loaded and
		/// extended before the input is loaded.
		/// </summary>
		private void GetRotateShiftParams(IType inputType, IValue inputValue, IType countType, IValue countValue, out ILLVMType type, out LLVMValueRef cntValue, out LLVMValueRef inValue)
		{
			ILLVMType llvmCountType = countType.AsLLVMType();
			type = inputType.AsLLVMType();
			if (llvmCountType.Ref().IntWidth > type.Ref().IntWidth)
			{
				throw new BuilderException($"Cannot perform rotation/shift for countType = {llvmCountType.Ref()} and inType = {type.Ref()}");
			}

			cntValue = Builder.BuildZExt(LoadValue(countValue), type.Ref());
			inValue = LoadValue(inputValue);
		}

		/// <summary>
		/// The instance must be an alloca or a pointer-flagged register; this is checked before
		/// Emit. The member is looked up through the struct and its bases, and the result is a
		/// pointer-typed register holding the field's address. A non-struct type or an unknown
		/// member throws inside Emit.
		/// </summary>
		public IValue CreateMemberAccess(IType type, IValue instance, string memberName)
		{
			if (!(instance is AllocaValue) && !(instance is RegisterValue rv && rv.IsPointerValue))
			{
				throw new BuilderException("Can't create access to member of a not pointer value.");
			}

			return Emit(delegate ()
			{
				var structType = type as LLVMStruct;
				if (structType != null)
				{
					// owner is the struct that actually declares the field, which may be a base of
					// structType; field.Idx is counted within owner's layout.
					var (field, owner) = structType.GetMemberRecursive(memberName);
					if (field == null)
					{
						throw new BuilderException($"Unknown member name {memberName} in type {type.Name}");
					}

					// The instance is loaded once if flagged for implicit dereference, so the GEP
					// starts from the struct's address.
					var implDerefRef = HandleImplicitDeref(instance);

					// Memory layout doesn't necessary match logical layout: the base struct comes always first (also in multiple inheritance).
					// Therefore we need store the pointer cast in case the owner is not this struct but a base struct.
					var owningStructRef = implDerefRef;
					if (owner != structType)
					{
						owningStructRef = Builder.BuildBitCast(implDerefRef, TypeSystem.CreatePointerType(owner).Ref());
					}

					// Naming the GEP after the member makes the emitted IR easier to read.
					var memberStructGEP = Builder.BuildStructGEP(owningStructRef, field.Idx);
					memberStructGEP.Name = memberName;
					return new RegisterValue(memberStructGEP, TypeSystem.CreatePointerType(field.Type.AsLLVMType()));
				}
				else
				{
					throw new BuilderException($"{type} is not a struct.");
				}
			});
		}

		/// <summary>
		/// Returns a pointer to the addressed element. Fixed arrays use one inbounds GEP per index,
		/// each index offset by its dimension's lower bound. Bounded arrays read their element
		/// pointer and bounds table at run time, sum each normalized index times its dimension's
		/// countNextDims, and apply one GEP. Null arguments throw, and so does an instance that is
		/// neither an alloca nor a pointer register.
		/// </summary>
		public IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType, IValue)> indices)
		{
			if (arrayType == null)
			{
				throw new ArgumentNullException(nameof(arrayType));
			}

			if (arrayInstance == null)
			{
				throw new ArgumentNullException(nameof(arrayInstance));
			}

			if (indices == null)
			{
				throw new ArgumentNullException(nameof(indices));
			}

			if (!(arrayInstance is AllocaValue) && !(arrayInstance is RegisterValue rv && rv.IsPointerValue))
			{
				throw new BuilderException("Can't create access to an element of an array of a not a reference value.");
			}

			return Emit(delegate
			{
				if (!(arrayType is LLVMArray) && !(arrayType is LLVMArrayWithBounds))
				{
					throw new BuilderException($"{arrayType.Name} is not an array.");
				}

				// The leading zero GEP index steps through the pointer to the array itself before
				// the element index applies.
				var zero = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, 0, true);

				if (arrayType is LLVMArrayWithBounds arrayWithBounds)
				{
					// Field ArrayPtr of the descriptor holds the element pointer, which is loaded
					// and cast to a pointer to the element type. Field BoundsPtr holds the
					// per-dimension bounds table.
					var implDerefArrayInstanceRef = HandleImplicitDeref(arrayInstance);

					// current array ...
					LLVMValueRef currentArrayElementPtrPtr = Builder.BuildStructGEP(implDerefArrayInstanceRef, arrayWithBounds.ArrayPtr.Idx);
					LLVMValueRef currentArrayElementPtr = Builder.BuildLoad(currentArrayElementPtrPtr, "$elementPtr");
					currentArrayElementPtr = Builder.BuildBitCast(currentArrayElementPtr, TypeSystem.CreatePointerType(arrayWithBounds.ElementType).Ref());
					//.. bounds (that includes lower bounds) ...
					LLVMValueRef allBounds = Builder.BuildLoad(Builder.BuildStructGEP(implDerefArrayInstanceRef, arrayWithBounds.BoundsPtr.Idx, "$allBounds"));

					// curIdx picks the bounds entry for each index in turn. currentIndex starts at
					// constant 0 and accumulates the flat offset.
					ulong curIdx = 0;
					IValue currentIndex = new RegisterValue(zero);
					foreach (var index in indices)
					{
						LLVMValueRef gep2CurrentBoundsValue = Builder.BuildGEP(allBounds, new[] { LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, curIdx) }, $"$bounds{curIdx}");

						LLVMValueRef lowerBound = Builder.BuildLoad(Builder.BuildStructGEP(gep2CurrentBoundsValue, LLVMArrayBounds.Lower.Idx), $"$lowerBound{curIdx}");
						LLVMValue normalizedIndex = ConvertAndNormalizeIndex(index, new RegisterValue(lowerBound));
						LLVMValueRef countNextDims = Builder.BuildLoad(Builder.BuildStructGEP(gep2CurrentBoundsValue, LLVMArrayBounds.CountNextDims.Idx), $"$countNextDims{curIdx}");

						// If the lower bounds are 1 and 0 and the loaded counts are 5 and 1, the
						// indices (2, 3) give (2−1)·5 + (3−0)·1 = 8. The arithmetic runs at the
						// Int32 type that ConvertAndNormalizeIndex produces.
						currentIndex = CreateAdd(normalizedIndex.Type, currentIndex, CreateMul(normalizedIndex.Type, normalizedIndex, new RegisterValue(countNextDims)));
						var currentIndexRef = currentIndex.Ref();
						currentIndexRef.Name = $"$gepIndex{curIdx}";

						curIdx++;
					}

					// A single GEP on the element pointer applies the flattened offset.
					currentArrayElementPtr = Builder.BuildGEP(currentArrayElementPtr, new[] { currentIndex.Ref() });
					return new RegisterValue(currentArrayElementPtr, TypeSystem.CreatePointerType(arrayWithBounds.ElementType));
				}
				else
				{
					// Each index steps one dimension deeper. For ARRAY[1..3] OF ARRAY[0..4], the
					// indices (2, 3) produce GEP [0, 1] and then GEP [0, 3].
					var arrayDeclaration = (LLVMArray)arrayType;
					var arrayInstanceRef = HandleImplicitDeref(arrayInstance);
					LLVMArrayDimension currentDimension = arrayDeclaration.FirstDimension;
					foreach (var index in indices)
					{
						// The index is normalized against the current dimension's lower value, and
						// the walk then moves on to the next dimension.
						var convertedIndex = ConvertAndNormalizeIndex(index, currentDimension.LowerValue);
						arrayInstanceRef = Builder.BuildInBoundsGEP(arrayInstanceRef, new[] { zero, convertedIndex.Ref() });
						currentDimension = currentDimension.NextDimension;
					}

					return new RegisterValue(arrayInstanceRef, TypeSystem.CreatePointerType(arrayDeclaration.ElementType));
				}
			});
		}

		/// <summary>
		/// Converts the index to Int32 and subtracts the lower bound to get a zero-based offset;
		/// index 5 with lower bound 3 gives 2. Both steps go through Emit-based public methods,
		/// which position at this block again.
		/// </summary>
		[NotNull]
		private LLVMValue ConvertAndNormalizeIndex((IType type, IValue value) index, IValue lowerBound)
		{
			(var idxType, var idxVal) = index;
			var convertedIndex = CreateConvert(TypeSystem.Int32, idxType, idxVal);
			return (LLVMValue)CreateSub(TypeSystem.Int32, convertedIndex, lowerBound);
		}

		/// <summary>
		/// Loads the condition and emits a conditional branch to the two resolved blocks, then
		/// marks the block finished.
		/// </summary>
		public void CreateIfThenElse(IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel)
		{
			Emit(delegate ()
			{
				LLVMBasicBlockRef thenBb = Label2Bb(thenBlockLabel);
				LLVMBasicBlockRef elseBb = Label2Bb(elseBlockLabel);
				Builder.BuildCondBr(LoadValue(conditionValue), thenBb, elseBb);
				Finished = true;
			});
		}

		/// <summary>
		/// Loads the selector and creates the switch with the default block and the key count as a
		/// size hint. Each key's Ref goes directly into AddCase, so the keys must already be LLVM
		/// integer constants of the selector's type. Each case target comes from Label2Bb.
		/// </summary>
		public unsafe void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel)
		{
			Emit(delegate ()
			{
				LLVMBasicBlockRef defaultBb = Label2Bb(defaultBlockLabel);

				LLVMValueRef swInst = Builder.BuildSwitch(LoadValue(selector), defaultBb, (uint)dictValue2Label.Keys.Count);

				foreach (IValue extValue in dictValue2Label.Keys)
				{
					LLVMBasicBlockRef caseBb = Label2Bb(dictValue2Label[extValue]);
					LLVMSharp.Interop.LLVM.AddCase((LLVMOpaqueValue*)swInst, (LLVMOpaqueValue*)extValue.Ref(), (LLVMOpaqueBasicBlock*)caseBb);
				}
			});
		}

		/// <summary>
		/// Null arguments throw first, then an unknown intrinsic name throws before anything is
		/// emitted. A known prototype is called through CreateCall like any other function.
		/// </summary>
		public IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments)
		{
			if (intrinsicName == null)
			{
				throw new ArgumentNullException(nameof(intrinsicName));
			}

			if (arguments == null)
			{
				throw new ArgumentNullException(nameof(arguments));
			}

			FunctionPrototype proto = Intrinsics.GetIntrinsic(intrinsicName);
			if (proto == null)
			{
				throw new BuilderException("Call to unknown intrinsic '" + intrinsicName + "'.");
			}
			return CreateCall(proto, arguments);
		}

		/// <summary>
		/// Throws for any input; the null check comes first, so null gives ArgumentNullException
		/// instead of BuilderException.
		/// </summary>
		public void AddInlineAssembler(string assembler)
		{
			if (assembler == null)
			{
				throw new ArgumentNullException(nameof(assembler));
			}

			throw new BuilderException("LLVM target does not support inline assembler.");
		}

		/// <summary>
		/// Recovers the class pointer from an interface pointer that points at a descriptor
		/// embedded inside the object. A GEP chain along the descriptor's field path, starting from
		/// the same address treated as a class pointer, gives the descriptor's offset. Subtracting
		/// that address from the start as i64 gives minus that offset, which is applied as a byte
		/// GEP. With the descriptor at byte 16, the result is the input pointer minus 16.
		/// </summary>
		[NotNull]
		public LLVMValue CreateCastInterfaceToClass([NotNull] LLVMStruct classType, [NotNull] InterfaceDescriptorInstance descriptorInstance, [NotNull] LLVMValue thisPointer)
		{
			return Emit(delegate ()
			{
				LLVMValueRef llvmThisPointer = thisPointer.Ref();

				// The value holds the storage of the interface pointer, so the pointer is loaded
				// once before use.
				if (thisPointer.DoImplicitDeref)
				{
					llvmThisPointer = Builder.BuildLoad(thisPointer.Ref());
				}

				var descrIdx = classType.GetPathToInterfaceDescriptorInstance(descriptorInstance);

				// An empty path means the class does not contain this descriptor instance, and the
				// cast throws.
				if (descrIdx.Count == 0)
				{
					throw new BuilderException($"Cannot cast interface {descriptorInstance.Descriptor.Name} to class {classType.Name}.");
				}

				var classRefType = TypeSystem.CreatePointerType(classType);
				var castedPointer = Builder.BuildPointerCast(llvmThisPointer, classRefType.Ref());
				var implicitPtr = castedPointer;
				foreach (var idx in descrIdx)
				{
					implicitPtr = Builder.BuildStructGEP(implicitPtr, idx);
				}

				var thisPtrInt = Builder.BuildPtrToInt(castedPointer, LLVMTypeRef.Int64);
				var implicitPtrInt = Builder.BuildPtrToInt(implicitPtr, LLVMTypeRef.Int64);
				var diffPtrInt = Builder.BuildSub(thisPtrInt, implicitPtrInt);

				var byteType = TypeSystem.CreateBytePtr();
				var bytePtr = Builder.BuildPointerCast(llvmThisPointer, byteType.Ref());

				var resultPtrInt8 = Builder.BuildGEP(bytePtr, new[] { diffPtrInt });
				var resultPtr = Builder.BuildPointerCast(resultPtrInt8, classRefType.Ref());

				return new RegisterValue(resultPtr, classRefType);
			});
		}

		/// <summary>
		/// Walks the field path from the class to the embedded interface vtable and returns that
		/// address cast to a pointer to the interface. The result is reference-semantic, so it is
		/// passed on without a load. A class that does not implement the interface throws.
		/// </summary>
		[NotNull]
		private LLVMValue CreateCastClassToInterface([NotNull] LLVMInterfaceDescriptor interfaceType, [NotNull] LLVMStruct classType, [NotNull] LLVMValue thisPointer)
		{
			return Emit(delegate ()
			{
				LLVMValueRef implDerefRef = HandleImplicitDeref(thisPointer);

				(var descrIdx, var realDescr) = classType.GetPathToInterfaceVTable(interfaceType);
				if (realDescr == null)
				{
					throw new BuilderException($"Cannot cast class {classType} to interface {interfaceType}.");
				}

				LLVMValueRef implicitPtr = implDerefRef;
				foreach (var idx in descrIdx)
				{
					implicitPtr = Builder.BuildStructGEP(implicitPtr, idx);
				}

				ILLVMType pointerType = TypeSystem.CreatePointerType(interfaceType);
				return new RegisterValue(Builder.BuildPointerCast(implicitPtr, pointerType.Ref()), pointerType, true);
			});
		}

		/// <summary>
		/// Equal descriptor types return the input value itself, with no instruction. Otherwise the
		/// loaded interface pointer is treated as pointing into a run of pointers to from-interface
		/// descriptors. It moves forward by the relative lattice index, for example two
		/// pointer-sized slots for index 2, or stays in place when that index is null. The
		/// resulting address is cast to the target interface pointer type.
		/// </summary>
		[NotNull]
		private LLVMValue CreateCastInterfaceToInterface([NotNull] LLVMInterfaceDescriptor toInterfaceType, [NotNull] LLVMInterfaceDescriptor fromInterfaceType, [NotNull] LLVMValue thisPointer)
		{
			return Emit(delegate ()
			{
				if (toInterfaceType == fromInterfaceType)
				{
					return thisPointer;
				}

				uint? relativeIndexOfInheritanceMemberToLattice = fromInterfaceType.GetRelativeIndexOfInheritanceLatticeMember(toInterfaceType);
				var inst = LoadValue(thisPointer);

				ILLVMType ptrPtrToLatticeInterfaceType = TypeSystem.CreatePointerType(TypeSystem.CreatePointerType(fromInterfaceType));
				LLVMValueRef descrsArrayPtrPtr = Builder.BuildPointerCast(inst, ptrPtrToLatticeInterfaceType.Ref());

				LLVMValueRef selectedInterfaceDescrPtr;
				if (relativeIndexOfInheritanceMemberToLattice != null)
				{
					selectedInterfaceDescrPtr = Builder.BuildGEP(descrsArrayPtrPtr, new[] { LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, relativeIndexOfInheritanceMemberToLattice.Value) });
				}
				else
				{
					selectedInterfaceDescrPtr = descrsArrayPtrPtr;
				}

				ILLVMType selectedInterfaceType = TypeSystem.CreatePointerType(toInterfaceType);
				return new RegisterValue(Builder.BuildPointerCast(selectedInterfaceDescrPtr, selectedInterfaceType.Ref()), selectedInterfaceType, true);
			});
		}

		/// <summary>
		/// Identical LLVM types return the value unchanged with no instruction. Pairs found in the
		/// scalar table are converted by their table entry. Everything else goes to the switch on
		/// fromType, whose cases either return or break to the final exception. In the switch, any
		/// case with a bare interface descriptor as target ends in that exception. Pointer cases
		/// with specific pointee types come before the generic pointer case.
		/// </summary>
		[NotNull]
		private IValue BuildConvert([NotNull] ILLVMType fromType, [NotNull] ILLVMType toType, [NotNull] IValue value)
		{
			if (fromType.Ref().Equals(toType.Ref()))
			{
				return value;
			}

			// A pair is converted only when both dictionary levels contain an entry; otherwise
			// control falls through to the structural cases.
			if (ConvertTable.Value.TryGetValue(fromType, out var fromDict))
			{
				if (fromDict.TryGetValue(toType, out var convFromAndToValue))
				{
					return new RegisterValue(convFromAndToValue(value), toType);
				}
			}

			// Reinterprets the value's address as a pointer to toType without copying, so the
			// result aliases the same memory.
			IValue BuildReferenceCast()
			{
				LLVMValueRef implDerefRef = HandleImplicitDeref(value);
				var targetType = TypeSystem.CreatePointerType(toType);
				return new RegisterValue(Builder.BuildPointerCast(implDerefRef, targetType.Ref()), targetType);
			}

			// data type is already pointer => bitcast to target type.
			IValue BuildPointerValueCast()
			{
				// Inner helper for casts between pointer types. A reference-semantic register is
				// cast to toType and stays reference-semantic. Any other register is cast to
				// toType and keeps its source flag. An implicit-dereference value is loaded once
				// and then cast to toType. Everything else, such as an alloca holding the pointer,
				// has its own address cast to a pointer to toType.
				if (value is RegisterValue rVal && rVal.UseReferenceSemantic)
				{
					return new RegisterValue(Builder.BuildPointerCast(value.Ref(), toType.Ref()), toType, true);
				}

				var llvmValue = (LLVMValue)value;
				var convertToReferenceSemantic = llvmValue.UseReferenceSemantic;
				var suppressImplDeref = llvmValue.DoImplicitDeref;

				if (value is RegisterValue)
				{
					return new RegisterValue(Builder.BuildPointerCast(value.Ref(), toType.Ref()), toType, convertToReferenceSemantic);
				}

				if (suppressImplDeref)
				{
					LLVMValueRef implDerefRef = HandleImplicitDeref(value);
					return new RegisterValue(Builder.BuildPointerCast(implDerefRef, toType.Ref()), toType, convertToReferenceSemantic);
				}
				else
				{
					var targetType = TypeSystem.CreatePointerType(toType);
					return new RegisterValue(Builder.BuildPointerCast(value.Ref(), targetType.Ref()), targetType, convertToReferenceSemantic);
				}
			}

			switch (fromType)
			{
				// convert to static string
				case LLVMType lFromType:
				{
					// Turns a single character into a string. A string initializer is built with
					// MaxCapacity set to the string's capacity, CurrentLength set to 1 and an
					// empty data array. The character is then stored into data[0]. A character
					// type different from the string's element type breaks to the exception.
					if (toType is LLVMString llvmToString)
					{
						if (lFromType != llvmToString.ElementType)
						{
							// different char types -> error
							break;
						}

						var structInit = TypeSystem.CreateStructuredTypeInitializer(
							llvmToString.StringAsStruct,
							new (FullyQualifiedName, IInitializer)[]
							{
								(llvmToString.MaxCapacity.FullyQualifiedName, new LLVMValueInitializer(LLVMValueRef.CreateConstInt(lFromType.Ref(), (ulong)llvmToString.Capacity))),
								(llvmToString.CurrentLength.FullyQualifiedName, new LLVMValueInitializer(LLVMValueRef.CreateConstInt(lFromType.Ref(), 1))),
								(llvmToString.DataArray.FullyQualifiedName, TypeSystem.CreateArrayInitializer(llvmToString.DataArray.Type, Array.Empty<LLVMValueInitializer>()))
							}
						);

						var targetString = CreateValue(llvmToString, ((LLVMValueInitializer)structInit).InitialValue);

						var zeroRef = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, 0);
						var dataArrayIndexRef = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)llvmToString.DataArray.Idx);

						// The GEP indices [0, DataArray.Idx, 0] pass through the string pointer,
						// then to the data array field, then to its first element.
						Builder.BuildStore(LoadValue(value), Builder.BuildInBoundsGEP(targetString.Ref(), new[] { zeroRef, dataArrayIndexRef, zeroRef }));

						return targetString;
					}

					break;
				}

				case LLVMString llvmFromType:
				{
					// String to string with the same element type returns the same value, without
					// a copy; different element types break to the exception.
					if (toType is LLVMString llvmToType)
					{
						if (llvmFromType.ElementType != llvmToType.ElementType)
						{
							break;
						}

						return value;
					}

					break;
				}

				// A by-value interface descriptor cannot be converted to anything and breaks to
				// the exception.
				case LLVMInterfaceDescriptor _:
					// no, that's not how polymorphism works.
					break;

				case ILLVMType _ when toType is LLVMInterfaceDescriptor:
					break;

				// An interface pointer goes to another interface pointer through the lattice cast
				// and to any other pointer through a plain pointer cast. A non-pointer target
				// breaks to the exception.
				case LLVMPointer fromPointer when fromPointer.PointeeType is LLVMInterfaceDescriptor fromInterfaceDescriptor:
				{
					if (toType is LLVMPointer toPointer)
					{
						// convert to lattice interface (with ref)
						if (toPointer.PointeeType is LLVMInterfaceDescriptor toInterfaceDescriptor)
						{
							return CreateCastInterfaceToInterface(toInterfaceDescriptor, fromInterfaceDescriptor, (LLVMValue)value);
						}

						return BuildPointerValueCast();
					}

					break;
				}

				// A pointer to a fixed array becomes a bounded array through a runtime descriptor,
				// returned as a reference-semantic register. Other pointer targets get a plain
				// pointer cast.
				case LLVMPointer fromArrayPointer when fromArrayPointer.PointeeType is LLVMArray lFromArray:
				{
					if (toType is LLVMPointer toArrayPointer)
					{
						if (toArrayPointer.PointeeType is LLVMArrayWithBounds lToArrayWithBounds)
						{
							LLVMValueRef loadedVal = LoadValue(value);
							return new RegisterValue(ToArrayWithBounds(loadedVal, lFromArray, lToArrayWithBounds).Ref(), true);
						}

						return BuildPointerValueCast();
					}

					break;
				}

				// Every other pointer-to-pointer conversion is a plain pointer cast.
				case LLVMPointer _:
				{
					if (toType is LLVMPointer)
					{
						return BuildPointerValueCast();
					}

					break;
				}

				// Struct to struct reinterprets the storage address. Struct to interface pointer
				// uses the class-to-interface cast. Other targets break to the exception.
				case LLVMStruct lFromStruct:
				{
					if (toType is LLVMStruct)
					{
						return BuildReferenceCast();
					}

					// convert to interface (with ref)
					if (toType is LLVMPointer lToPointer && lToPointer.PointeeType is LLVMInterfaceDescriptor toDescr)
					{
						return CreateCastClassToInterface(toDescr, lFromStruct, (LLVMValue)value);
					}

					break;
				}

				// Fixed arrays convert by reinterpreting storage when the element types are equal
				// and the element counts match, so ARRAY[1..3] becomes ARRAY[0..2] of the same
				// elements. To a bounded array a descriptor is built, and anything else throws.
				case LLVMArray lFromArray:
				{
					if (toType is LLVMArray lToArray)
					{
						if (lFromArray.ElementType.Equals(lToArray.ElementType) && lFromArray.CountOfElements == lToArray.CountOfElements)
						{
							return BuildReferenceCast();
						}
					}
					else if (toType is LLVMArrayWithBounds lToUnBoundArray)
					{
						return ToArrayWithBounds(value.Ref(), lFromArray, lToUnBoundArray);
					}

					break;
				}
			}

			throw new BuilderException($"Cannot convert from {fromType.Name} to {toType.Name}");
		}

		/// <summary>
		/// Builds a bounded-array descriptor for a fixed array. The bounds table is a constant
		/// array of {lower, upper, countNextDims} per dimension, so ARRAY[1..3, 0..4] gives two
		/// entries starting {1, 3, …} and {0, 4, …}. It is stored in a static named value of the
		/// function. A second static value holds the descriptor struct, with NumBounds and a bounds
		/// pointer set by its initializer. Only the element pointer is written at run time.
		/// </summary>
		[NotNull]
		private LLVMValue ToArrayWithBounds(LLVMValueRef arrayInstance, [NotNull] LLVMArray boundArray, [NotNull] LLVMArrayWithBounds unboundArray)
		{
			var boundsRef = new LLVMValueRef[boundArray.DimensionCount];
			var boundIdx = 0;

			foreach (var boundDimension in boundArray.Dimensions)
			{
				// Lower and upper bounds are created as sign-extended constants, so negative
				// bounds keep their value in the i32 fields.
				boundsRef[boundIdx] = LLVMValueRef.CreateConstStruct(new LLVMValueRef[] {
					LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)boundDimension.Lower, true),
					LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)boundDimension.Upper, true),
					LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)boundDimension.CountOfElementsOfNextDimensions),
				}, false);
				boundIdx++;
			}

			var boundsInitializer = LLVMValueRef.CreateConstArray(TypeSystem.ArrayBoundsType.Ref(), boundsRef);

			// The bounds array type spans 0 to n−1, so its length equals the number of entries
			// built above.
			var boundsArrayType = TypeSystem.CreateArrayTypeBuilder((FullyQualifiedName)"$bounds", TypeSystem.ArrayBoundsType)
				.AddDimension(0, boundsRef.Length - 1)
				.Build();

			var boundsValue = Function.CreateStaticNamedValue($"{Function.Name}_bounds", boundsArrayType.AsLLVMType(), new LLVMValueInitializer(boundsInitializer));

			var targetType = unboundArray.ArrayPtr.Type.AsLLVMType().Ref();

			var arrayPtrByteRef = Builder.BuildBitCast(arrayInstance, targetType);

			var numBounds = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)boundsRef.Length);

			var unboundStructInit = TypeSystem.CreateStructuredTypeInitializer(
				unboundArray,
				new (FullyQualifiedName, IInitializer)[]
				{
					(unboundArray.NumBounds.FullyQualifiedName, new LLVMValueInitializer(numBounds)),
					(unboundArray.BoundsPtr.FullyQualifiedName, new LLVMValueInitializer(Builder.BuildBitCast(boundsValue.Ref(), unboundArray.BoundsPtr.Type.Ref())))
				}
			);

			var unboundArrayValue = Function.CreateStaticNamedValue($"{Function.Name}_unboundArray", unboundArray, unboundStructInit);

			// The array's address is not a constant, so it is written into the descriptor's
			// ArrayPtr field by a store instruction instead of through the static initializer.
			var unboundArrayMemberPtrPtr = CreateMemberAccess(unboundArray, unboundArrayValue, unboundArray.ArrayPtr.Name);
			Builder.BuildStore(arrayPtrByteRef, unboundArrayMemberPtrPtr.Ref());

			// The returned RegisterValue carries the descriptor type itself as its LLVM type, not
			// a pointer type.
			var castedUnboundArrayRef = Builder.BuildBitCast(unboundArrayValue.Ref(), TypeSystem.CreatePointerType(unboundArray).Ref());
			return new RegisterValue(castedUnboundArrayRef, unboundArray);
		}

		/// <summary>
		/// Values 8 bits wide are returned as they are. Any other value goes to the byte-swap
		/// helper for its own type, or for its pointee type when it is a pointer.
		/// </summary>
		private LLVMValueRef SwapBytes(LLVMValueRef value)
		{
			if (value.TypeOf.IntWidth == 8)
			{
				return value;
			}

			var typeRef = value.TypeOf.IsPointer() ? value.TypeOf.ElementType : value.TypeOf;
			return CreateCall(Intrinsics.GetBSwap(typeRef), new[] { new Argument("id", new RegisterValue(value)) }).Ref();
		}

		/// <summary>
		/// Merges a single-bit source into the word targetRef at bitOffset. The source is
		/// zero-extended to the word type and shifted into place, that bit is cleared in the
		/// target, and the two are combined. Target 0b1011, offset 2, source 1: shifted 0b0100,
		/// cleared target 0b1011, result 0b1111. Source 0 at offset 0 turns 0b1011 into 0b1010.
		/// </summary>
		private LLVMValueRef SetBit(LLVMValueRef sourceRef, LLVMValueRef targetRef, int bitOffset)
		{
			LLVMTypeRef targetType = targetRef.TypeOf;
			LLVMValueRef offsetVal = LLVMValueRef.CreateConstInt(targetType, (ulong)bitOffset);
			LLVMValueRef sourcePrepared = Builder.BuildZExt(sourceRef, targetType);
			LLVMValueRef shiftedSource = Builder.BuildShl(sourcePrepared, offsetVal);
			LLVMValueRef one = LLVMValueRef.CreateConstInt(targetType, 1uL);
			LLVMValueRef bitMask = Builder.BuildShl(one, offsetVal);
			LLVMValueRef clearMask = Builder.BuildNot(bitMask);
			LLVMValueRef clearedTarget = Builder.BuildAnd(clearMask, targetRef);
			return Builder.BuildOr(shiftedSource, clearedTarget);
		}

		/// <summary>
		/// Extracts one bit as an i1 value. The arithmetic shift moves the chosen bit to position
		/// 0, and the truncation keeps only that bit, so the sign fill in the upper bits has no
		/// effect. Word 0b0100 at offset 2 shifts to 0b0001 and yields true; offset 0 skips the
		/// shift.
		/// </summary>
		private LLVMValueRef GetBit(LLVMValueRef source, int bitOffset)
		{
			if (bitOffset != 0)
			{
				LLVMValueRef offsetVal = LLVMValueRef.CreateConstInt(source.TypeOf, (ulong)bitOffset);
				source = Builder.BuildAShr(source, offsetVal);
			}
			return Builder.BuildIntCast(source, LLVMTypeRef.Int1);
		}

		/// <summary>
		/// Turns any IValue into an SSA value. IoValues call a getter intrinsic chosen by bit
		/// width: 1, 8, 16, 32 or 64, with any other width throwing. Allocas yield their address if
		/// reference-semantic; otherwise they are loaded, then reduced to one bit if bit-addressed
		/// or byte-swapped if big-endian. Reference-semantic registers return themselves and
		/// pointer registers are loaded. Anything else returns its Ref unchanged.
		/// </summary>
		private LLVMValueRef LoadValue([NotNull] IValue value)
		{
			switch (value)
			{
				case IoValue ioValue:
				{
					Argument[] argumentsArray = {
						new Argument("symbolName", ioValue.Identifier)
					};

					switch (ioValue.Type.Ref().IntWidth)
					{
						case 1:
							return CreateIntrinsicCall("ax_getBoolValue", argumentsArray).Ref();
						case 8:
							return CreateIntrinsicCall("ax_getByteValue", argumentsArray).Ref();
						case 16:
							return CreateIntrinsicCall("ax_getWordValue", argumentsArray).Ref();
						case 32:
							return CreateIntrinsicCall("ax_getDWordValue", argumentsArray).Ref();
						case 64:
							return CreateIntrinsicCall("ax_getLWordValue", argumentsArray).Ref();
						default:
							throw new BuilderException($"Unknown bit width in SymbolicIoAccess read access: {ioValue.Type.Ref().IntWidth}.");
					}
				}
				case AllocaValue allocaValue:
				{
					var targetRef = HandleImplicitDeref(allocaValue);
					if (allocaValue.UseReferenceSemantic)
					{
						return targetRef;
					}

					var result = Builder.BuildLoad(targetRef);

					// The bit check comes before the byte-order check, so a bit-addressed
					// big-endian alloca is not byte-swapped on read, matching CreateAssign's bit
					// path.
					if (allocaValue.BitOffset > -1)
					{
						return GetBit(result, allocaValue.BitOffset);
					}

					if (allocaValue.UseBigEndian)
					{
						return SwapBytes(result);
					}
					return result;
				}

				// Reference semantics are tested before the pointer flag, so a register with both
				// flags is returned without a load.
				case RegisterValue referenceValue when referenceValue.UseReferenceSemantic:
					return referenceValue.Ref();

				case RegisterValue pointerValue when pointerValue.IsPointerValue:
					return Builder.BuildLoad(pointerValue.Ref());

				default:
					return value.Ref();
			}
		}

		/// <summary>
		/// Any IValue that is not an LLVMValue throws InvalidCastException here.
		/// </summary>
		public LLVMValueRef HandleImplicitDeref([NotNull] IValue value)
		{
			return HandleImplicitDeref((LLVMValue)value);
		}

		/// <summary>
		/// Returns the address to operate on. A value flagged for implicit dereference holds the
		/// storage of the real pointer, so one load is emitted first; otherwise the Ref itself is
		/// returned. It does not go through Emit, so the load lands at the builder's current
		/// position without the finished check.
		/// </summary>
		public LLVMValueRef HandleImplicitDeref([NotNull] LLVMValue value)
		{
			if (value.DoImplicitDeref)
			{
				return ImplicitDeref(value.Ref());
			}
			else
			{
				return value.Ref();
			}
		}

		/// <summary>
		/// The load is named after the original value, which keeps the dereferenced pointer
		/// recognizable in the IR.
		/// </summary>
		private LLVMValueRef ImplicitDeref(LLVMValueRef value)
		{
			return Builder.BuildLoad(value, "auto_deref_" + value.Name);
		}

		/// <summary>
		/// Emits casts checked at run time through helper functions, for four combinations:
		/// interface to interface pointer, interface to class pointer, class to class pointer, and
		/// class struct to interface pointer. Class operands must carry a class descriptor. Results
		/// are reference-semantic registers cast from the helper's return value, and any other
		/// combination throws inside Emit after the null checks.
		/// </summary>
		public IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue)
		{
			if (resultType == null)
			{
				throw new ArgumentNullException(nameof(resultType));
			}

			if (inputType == null)
			{
				throw new ArgumentNullException(nameof(inputType));
			}

			if (inputValue == null)
			{
				throw new ArgumentNullException(nameof(inputValue));
			}

			return Emit(delegate ()
			{
				var i8ArrayType = TypeSystem.CreateBytePtr();
				var i8ArrayPtrType = TypeSystem.CreatePointerType(i8ArrayType);

				if (inputType is LLVMPointer llvmInputType && resultType is LLVMPointer llvmResultType)
				{
					if (llvmInputType.PointeeType is LLVMInterfaceDescriptor && llvmResultType.PointeeType is LLVMInterfaceDescriptor llvmResultDescr)
					{
						var dynamicCastInterfaceToInterfaceRef = Intrinsics.GetDynamicCastInterfaceToInterface();

						var inputValueOperand = Builder.BuildBitCast(LoadValue(inputValue), i8ArrayPtrType.Ref());

						// The target interface is identified by its TypeId as a sign-extended i64
						// constant, and the input is passed as i8**.
						var rttiResultValue = Builder.BuildCall(dynamicCastInterfaceToInterfaceRef.Ref, new LLVMValueRef[] { LLVMValueRef.CreateConstInt(LLVMTypeRef.Int64, (ulong)llvmResultDescr.TypeId, true), inputValueOperand });

						return new RegisterValue(Builder.BuildBitCast(rttiResultValue, resultType.Ref()), resultType.AsLLVMType(), true);
					}

					if (llvmInputType.PointeeType is LLVMInterfaceDescriptor && llvmResultType.PointeeType is LLVMStruct resultPointeeType && resultPointeeType.ClassDescriptor != null)
					{
						var dynamicCastInterfaceToClass = Intrinsics.GetDynamicCastInterfaceToClass();
						// The target class is identified by its class descriptor instance,
						// reinterpreted as a byte pointer.
						var resultTypeValueRef = Builder.BuildBitCast(resultPointeeType.ClassDescriptorInstance, i8ArrayType.Ref());

						var inputValueOperand = Builder.BuildBitCast(LoadValue(inputValue), i8ArrayPtrType.Ref());

						var rttiResultValue = Builder.BuildCall(dynamicCastInterfaceToClass.Ref, new LLVMValueRef[] { resultTypeValueRef, inputValueOperand });

						var resultPointerType = TypeSystem.CreatePointerType(resultPointeeType);
						return new RegisterValue(Builder.BuildBitCast(rttiResultValue, resultPointerType.Ref()), resultPointerType, true);
					}

					if (llvmInputType.PointeeType is LLVMStruct llvmInputPointeeType && llvmInputPointeeType.ClassDescriptor != null && llvmResultType.PointeeType is LLVMStruct resultPointeeType1 && resultPointeeType1.ClassDescriptor != null)
					{
						var dynamicCastClassToClassRef = Intrinsics.GetDynamicCastClassToClass();

						var resultTypeValueRef = Builder.BuildBitCast(resultPointeeType1.ClassDescriptorInstance, i8ArrayType.Ref());
						// Class to class passes the loaded input as a byte pointer, while the
						// interface cases above pass i8**.
						var inputValueOperand = Builder.BuildBitCast(LoadValue(inputValue), i8ArrayType.Ref());
						var rttiResultValue = Builder.BuildCall(dynamicCastClassToClassRef.Ref, new LLVMValueRef[] { resultTypeValueRef, inputValueOperand });

						var resultPointerType = TypeSystem.CreatePointerType(resultPointeeType1);
						return new RegisterValue(Builder.BuildBitCast(rttiResultValue, resultPointerType.Ref()), resultPointerType, true);
					}
				}
				else if (inputType is LLVMStruct llvmInputStruct && resultType is LLVMPointer llvmResultType1 && llvmResultType1.PointeeType is LLVMInterfaceDescriptor llvmResultDescr && llvmInputStruct.ClassDescriptor != null)
				{
					var dynamicCastClassToInterface = Intrinsics.GetDynamicCastClassToInterface();

					// The struct's address, after any implicit dereference, goes to the helper as
					// a byte pointer together with the target interface's TypeId.
					var inputValueOperand = HandleImplicitDeref(inputValue);
					var inputValueOperandInst = CreateValue(llvmInputStruct);
					CreateAssign(llvmInputStruct, inputValueOperandInst, new RegisterValue(inputValueOperand));
					var inputValueOperand2 = Builder.BuildPointerCast(inputValueOperand, i8ArrayType.Ref());

					var rttiResultValue = Builder.BuildCall(dynamicCastClassToInterface.Ref, new LLVMValueRef[] { LLVMValueRef.CreateConstInt(LLVMTypeRef.Int64, (ulong)llvmResultDescr.TypeId, true), inputValueOperand2 });

					return new RegisterValue(Builder.BuildBitCast(rttiResultValue, resultType.Ref()), resultType.AsLLVMType(), true);
				}

				throw new BuilderException($"Cannot convert dynamically from {inputType.Name} to {resultType.Name}");
			});
		}

		/// <summary>
		/// Reinterprets a pointer without any run-time check. Before Emit, null arguments throw,
		/// the result type must be an LLVM pointer, and the input must point to a pointer or be
		/// reference-semantic. Inside Emit, reference-semantic and implicit-dereference inputs are
		/// cast as resolved, while others are loaded once first. The result is bitcast to
		/// resultType and marked reference-semantic.
		/// </summary>
		public IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue)
		{
			if (resultType == null)
			{
				throw new ArgumentNullException(nameof(resultType));
			}

			if (inputType == null)
			{
				throw new ArgumentNullException(nameof(inputType));
			}

			if (inputValue == null)
			{
				throw new ArgumentNullException(nameof(inputValue));
			}

			if (!resultType.AsLLVMType().Ref().IsPointer())
			{
				throw new InvalidOperationException("resultType required to be a LLVM pointer");
			}

			var llvmValue = inputValue as LLVMValue;

			if (!inputValue.Ref().TypeOf.ElementType.IsPointer() && !llvmValue.UseReferenceSemantic)
			{
				throw new InvalidOperationException("Can only do a unsafe convert, if r-value is pointer typed.");
			}

			return Emit(delegate
			{
				_ = Function.Ref.ToString();
				var inputValueOperand = HandleImplicitDeref(llvmValue);

				var inputValueToCast = llvmValue.UseReferenceSemantic || llvmValue.DoImplicitDeref
					? inputValueOperand
					: Builder.BuildLoad(inputValueOperand);

				return new RegisterValue(Builder.BuildBitCast(inputValueToCast, resultType.Ref()), true);
			});
		}

		/// <summary>
		/// Each entry receives the unloaded source value, loads it with LoadValue and returns the
		/// converted SSA value.
		/// </summary>
		private delegate LLVMValueRef ConvertFunc(IValue fromValue);

		/// <summary>
		/// Two-level map from source type to target type to conversion lambda, built once by
		/// InitializeConvertTable and shared by all later conversions of this builder.
		/// </summary>
		[NotNull]
		private Lazy<IDictionary<ILLVMType, IDictionary<ILLVMType, ConvertFunc>>> ConvertTable { get; }

		/// <summary>
		/// Float to integer uses the round-to-even helper, and double and float convert through
		/// fptrunc and fpext. Signed sources widen with sext; unsigned, byte, bool and char sources
		/// widen with zext. Narrowing truncates, and equal widths bitcast. Int8 −1 (0xFF) becomes
		/// −1 as Int32, 0xFFFFFFFF as UInt32 and 0x000000FF as Byte32. Byte to Bool keeps bit 0, so
		/// 0x02 becomes false. Absent pairs go to BuildConvert's switch.
		/// </summary>
		[NotNull]
		private IDictionary<ILLVMType, IDictionary<ILLVMType, ConvertFunc>> InitializeConvertTable()
		{
			// The lambdas capture this builder and emit at whatever position the builder has when
			// BuildConvert calls them, which is inside Emit for CreateConvert.
			return new Dictionary<ILLVMType, IDictionary<ILLVMType, ConvertFunc>>
			{
				// convert from Double...
				[TypeSystem.Double] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Float] = from => Builder.BuildFPTrunc(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.Int64, from),
					[TypeSystem.Int32] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.Int32, from),
					[TypeSystem.Int16] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.Int16, from),
					[TypeSystem.Int8] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.Int8, from),
					[TypeSystem.UInt64] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.UInt64, from),
					[TypeSystem.UInt32] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.UInt32, from),
					[TypeSystem.UInt16] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.UInt16, from),
					[TypeSystem.UInt8] = from => BuildRoundToEven(TypeSystem.Double, TypeSystem.UInt8, from),
					[TypeSystem.Byte64] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Byte64.Ref())
				},

				// convert from Float...
				[TypeSystem.Float] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildFPExt(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Int64] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.Int64, from),
					[TypeSystem.Int32] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.Int32, from),
					[TypeSystem.Int16] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.Int16, from),
					[TypeSystem.Int8] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.Int8, from),
					[TypeSystem.UInt64] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.UInt64, from),
					[TypeSystem.UInt32] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.UInt32, from),
					[TypeSystem.UInt16] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.UInt16, from),
					[TypeSystem.UInt8] = from => BuildRoundToEven(TypeSystem.Float, TypeSystem.UInt8, from),
					[TypeSystem.Byte32] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Byte32.Ref())
				},

				// convert from Int64...
				[TypeSystem.Int64] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from Int32...
				[TypeSystem.Int32] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from Int16...
				[TypeSystem.Int16] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from Int8...
				[TypeSystem.Int8] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildSIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildSExt(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from UInt64...
				[TypeSystem.UInt64] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref())
				},

				// convert from UInt32...
				[TypeSystem.UInt32] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref())
				},

				// convert from UInt16...
				[TypeSystem.UInt16] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from UInt8...
				[TypeSystem.UInt8] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Float] = from => Builder.BuildUIToFP(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from Byte64...
				[TypeSystem.Byte64] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Double] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Double.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
					[TypeSystem.Bool] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Bool.Ref())
				},

				// convert from Byte32...
				[TypeSystem.Byte32] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Float] = from => Builder.BuildBitCast(LoadValue(from), TypeSystem.Float.Ref()),
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
					[TypeSystem.Bool] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Bool.Ref())
				},

				// convert from Byte16...
				[TypeSystem.Byte16] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Byte8.Ref()),
					[TypeSystem.Bool] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Bool.Ref())
				},

				// convert from Byte8...
				[TypeSystem.Byte8] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Bool] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Bool.Ref())
				},

				// convert from Bool...
				[TypeSystem.Bool] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Int64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int64.Ref()),
					[TypeSystem.Int32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int32.Ref()),
					[TypeSystem.Int16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int16.Ref()),
					[TypeSystem.Int8] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Int8.Ref()),
					[TypeSystem.UInt64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt64.Ref()),
					[TypeSystem.UInt32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt32.Ref()),
					[TypeSystem.UInt16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt16.Ref()),
					[TypeSystem.UInt8] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.UInt8.Ref()),
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.Byte8] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte8.Ref()),
				},

				// convert from Char...
				[TypeSystem.Char] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Byte16] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte16.Ref()),
					[TypeSystem.WChar] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.WChar.Ref())
				},

				// convert from WChar...
				[TypeSystem.WChar] = new Dictionary<ILLVMType, ConvertFunc>
				{
					[TypeSystem.Byte64] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte64.Ref()),
					[TypeSystem.Byte32] = from => Builder.BuildZExt(LoadValue(from), TypeSystem.Byte32.Ref()),
					[TypeSystem.Char] = from => Builder.BuildTruncOrBitCast(LoadValue(from), TypeSystem.Char.Ref()),
				}
			};
		}

		/// <summary>
		/// The helper is selected by target and source type. The value is passed unloaded, so
		/// GetArgumentValues loads it for the call.
		/// </summary>
		private LLVMValueRef BuildRoundToEven(ILLVMType fromType, ILLVMType toType, IValue value)
		{
			return CreateCall(Intrinsics.GetRoundToEven(toType, fromType), new[] { new Argument("value", value) }).Ref();
		}

		/// <summary>
		/// Emits nothing and skips the finished check; every call returns the same BasicBlock built
		/// from Label.
		/// </summary>
		public IBasicBlock Build()
		{
			return CachedBasicBlock ??= new BasicBlock(Label);
		}

		/// <summary>
		/// Emits an unconditional branch to the label's block and marks this block finished.
		/// </summary>
		public void CreateGoto(ILabel label)
		{
			Emit(delegate ()
			{
				var destBb = Label2Bb(label);
				Builder.BuildBr(destBb);
				Finished = true;
			});
		}

		/// <summary>
		/// With a return parameter of type CallParameter, its stack slot is loaded and returned, so
		/// the result must have been assigned there beforehand. Otherwise a void return is emitted.
		/// Either way the block is marked finished.
		/// </summary>
		public void CreateReturn()
		{
			Emit(delegate ()
			{
				if (Function.ReturnParameter is CallParameter returnParameter)
				{
					Builder.BuildRet(Builder.BuildLoad(returnParameter.StackValue.Ref()));
				}
				else
				{
					Builder.BuildRetVoid();
				}

				Finished = true;
			});
		}

		/// <summary>
		/// Rejects a finished block first, then forwards the location to the debug-info helper if
		/// there is one.
		/// </summary>
		public void SetCurrentInstructionLocation(DebugLocation location)
		{
			CheckFinished();
			DiBuilder?.SetCurrentInstructionLocation(location);
		}

		/// <summary>
		/// Calls the LLVM C API directly on the builder. CreateValue passes the default value to
		/// clear the location while it places an alloca.
		/// </summary>
		private unsafe void SetCurrentDebugLocation(LLVMValueRef location)
		{
			LLVMSharp.Interop.LLVM.SetCurrentDebugLocation((LLVMOpaqueBuilder*)Builder, (LLVMOpaqueValue*)location);
		}

		/// <summary>
		/// Every emission passes through here: the finished check and repositioning happen before
		/// the code runs, so its instructions are appended to this block.
		/// </summary>
		private void Emit(Action code)
		{
			ActivateBuilder();
			code();
		}

		/// <summary>
		/// Same as the void overload, returning the value the code produces.
		/// </summary>
		private T Emit<T>(Func<T> code) where T : IValue
		{
			ActivateBuilder();
			return code();
		}

		/// <summary>
		/// The finished check runs before repositioning, so a finished block throws without moving
		/// the builder.
		/// </summary>
		private void ActivateBuilder()
		{
			CheckFinished();
			ActivateBasicBlock();
		}

		/// <summary>
		/// Needed before every emission because the builder handle comes from outside and
		/// CreateValue moves it to the entry block, so its position cannot be assumed.
		/// </summary>
		private void ActivateBasicBlock()
		{
			Builder.PositionAtEnd(Ref);
		}
	}
}
