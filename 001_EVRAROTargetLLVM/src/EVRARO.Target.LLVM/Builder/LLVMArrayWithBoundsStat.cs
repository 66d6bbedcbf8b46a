/*
 * Defines the shared struct layout behind arrays with run-time bounds: a byte pointer to the array
 * data, an i32 count of dimensions, and a pointer to the first dimension-bounds struct. New sets
 * the body of a struct type the caller has already created, in that field order. It also derives a
 * constant default value from the default of each field.
 */
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
	internal partial class LLVMArrayWithBoundsStat : LLVMStruct
	{
		[NotNull]
		public static LLVMArrayWithBoundsStat New([NotNull] ILLVMTypeSystem typeSystem, LLVMTypeRef structType)
		{
			var llvmStructType = structType;

			uint i = 0;
			var bytePtr = typeSystem.CreateBytePtr();
			// The data pointer is untyped, so one layout serves every element type, and users cast
			// to it.
			var arrayPtr = new LLVMStructField((FullyQualifiedName)"$array_ptr", bytePtr, i++, bytePtr.DefaultInitializer);
			// Depends on typeSystem.ArrayBoundsType already existing.
			var boundsPtrTypeBase = typeSystem.CreatePointerType(typeSystem.ArrayBoundsType);
			var numBounds = new LLVMStructField((FullyQualifiedName)"$num_bounds", typeSystem.Int32, i++, typeSystem.Int32.DefaultInitializer);
			// Indices go 0, 1, 2; the last field uses i without incrementing it.
			var boundsPtr = new LLVMStructField((FullyQualifiedName)"$bounds", boundsPtrTypeBase, i, boundsPtrTypeBase.DefaultInitializer);

			var llvmArrayWithBounds = new LLVMArrayWithBoundsStat(llvmStructType.StructName, arrayPtr, numBounds, boundsPtr, llvmStructType)
			{
				Members = new[]
				{
					arrayPtr,
					numBounds,
					boundsPtr
				},
			};
			llvmStructType.StructSetBody(llvmArrayWithBounds.Members.Select(m => m.Type.Ref()).ToArray(), false);

			llvmArrayWithBounds.DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstStruct(llvmArrayWithBounds.Members.Select(m => m.Initializer.InitialValue).ToArray(), false));

			return llvmArrayWithBounds;
		}

		/// <summary>
		/// Unlike LLVMArrayBounds, the fields are kept per instance, so each struct built by New
		/// keeps its own field objects.
		/// </summary>
		private LLVMArrayWithBoundsStat(in FullyQualifiedName name, [NotNull] LLVMStructField arrayPtr, [NotNull] LLVMStructField numBounds,
			[NotNull] LLVMStructField boundsPtr, LLVMTypeRef @struct) : base(in name, @struct)
		{
			ArrayPtr = arrayPtr;
			NumBounds = numBounds;
			BoundsPtr = boundsPtr;
		}

		[NotNull]
		public LLVMStructField ArrayPtr { get; }

		[NotNull]
		public LLVMStructField NumBounds { get; }

		[NotNull]
		public LLVMStructField BoundsPtr { get; }
	}
}
