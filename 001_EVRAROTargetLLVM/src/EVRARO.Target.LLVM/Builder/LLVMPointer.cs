/*
 * Represents a pointer to another type. It stores the LLVM pointer type and the pointee, and it
 * reports itself as a scalar that is neither integer, signed nor char. Its default initializer
 * starts as a null-pointer constant of its own type.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder;

internal class LLVMPointer : ILLVMType
{
	public LLVMPointer(LLVMTypeRef pointer, [NotNull] ILLVMType pointeeType,
		FullyQualifiedName? name = null)
	{
		// Without an explicit name, the pointee's name with a trailing asterisk is used, so Node
		// becomes Node*.
		Name = name ?? $"{pointeeType.Name}*";
		PointeeType = pointeeType;
		Ref = pointer;
		DefaultInitializer = new(LLVMValueRef.CreateConstPointerNull(Ref));
	}

	public FullyQualifiedName Name { get; }

	[NotNull]
	public ILLVMType PointeeType { get; }

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return Name.ToString();
	}

	public bool IsChar => false;

	public bool IsScalar => true;

	public LLVMValueInitializer? DefaultInitializer { get; set; }

	public LLVMMetadataRef TypeDebugInfo { get; set; }


	public LLVMTypeRef Ref { get; }
	public bool IsSigned => false;
	public bool IsInteger => false;

	IInitializer? IType.DefaultInitializer => DefaultInitializer;
}
