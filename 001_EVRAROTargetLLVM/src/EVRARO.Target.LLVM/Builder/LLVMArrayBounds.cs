/*
 * Defines the layout of one array-dimension descriptor as three i32 fields: lower bound, upper
 * bound and count of elements in the following dimensions. New fills in the body of a struct type
 * that the caller has already created, then builds a constant default value from each field's
 * default.
 */
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
	internal partial class LLVMArrayBounds : LLVMStruct
	{
		[NotNull]
		public static LLVMArrayBounds New([NotNull] ILLVMTypeSystem typeSystem, LLVMTypeRef structType)
		{
			var llvmStructType = structType;

			// The field indices go 0, 1, 2 because of the post-increments, and the last field uses
			// i without incrementing.
			uint i = 0;
			var llvmInt32Type = typeSystem.Int32;
			Lower = new LLVMStructField((FullyQualifiedName)"$lower", llvmInt32Type, i++, llvmInt32Type.DefaultInitializer);
			Upper = new LLVMStructField((FullyQualifiedName)"$upper", llvmInt32Type, i++, llvmInt32Type.DefaultInitializer);
			CountNextDims = new LLVMStructField((FullyQualifiedName)"$countNextDims", llvmInt32Type, i, llvmInt32Type.DefaultInitializer);

			var llvmArrayBounds = new LLVMArrayBounds(new FullyQualifiedName(structType.StructName), llvmStructType)
			{
				Members = new[]
				{
					Lower,
					Upper,
					CountNextDims,
				},
			};
			// Field order in the LLVM body follows Members, which must match the indices given
			// above.
			llvmStructType.StructSetBody(llvmArrayBounds.Members.Select(m => m.Type.Ref()).ToArray(), false);
			llvmArrayBounds.DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstStruct(llvmArrayBounds.Members.Select(m => m.Initializer.InitialValue).ToArray(), false));
			return llvmArrayBounds;
		}

		/// <summary>
		/// These fields are static, so every call to New replaces them with the fields from that
		/// call.
		/// </summary>
		[NotNull]
		public static LLVMStructField Lower { get; private set; }

		[NotNull]
		public static LLVMStructField Upper { get; private set; }

		[NotNull]
		public static LLVMStructField CountNextDims { get; private set; }

		private LLVMArrayBounds(in FullyQualifiedName name, LLVMTypeRef @struct) : base(in name, @struct)
		{
		}
	}
}
