/*
 * Gives an existing type a second fully qualified name. Every type query, the default initializer
 * and the LLVM type reference are forwarded to the wrapped base type. Name and TypeDebugInfo
 * belong to the alias itself, so an alias can carry its own debug metadata while sharing the base
 * type's layout.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder;

internal class LLVMAliasType : ILLVMType
{
	public LLVMAliasType(in FullyQualifiedName name, [NotNull] ILLVMType baseType)
	{
		Name = name;
		BaseType = baseType;
	}

	public FullyQualifiedName Name { get; }

	[NotNull]
	private ILLVMType BaseType { get; }

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return Name.ToString();
	}

	public bool IsSigned => BaseType.IsSigned;

	public bool IsInteger => BaseType.IsInteger;

	public bool IsChar => BaseType.IsChar;

	public bool IsScalar => BaseType.IsScalar;

	public LLVMValueInitializer? DefaultInitializer => BaseType.DefaultInitializer;

	public LLVMMetadataRef TypeDebugInfo { get; set; }

	IInitializer? IType.DefaultInitializer => DefaultInitializer;


	public LLVMTypeRef Ref => BaseType.Ref;
}
