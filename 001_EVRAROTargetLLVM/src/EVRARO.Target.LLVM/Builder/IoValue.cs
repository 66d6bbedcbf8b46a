/*
 * A typed LLVMValue with a default value reference that carries a separate identifier value
 * alongside its type.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder;

internal sealed class IoValue : LLVMValue
{
	public IoValue([NotNull] ILLVMType type, [NotNull] LLVMValue identifier) : base(default, type)
	{
		Identifier = identifier;
	}

	[NotNull]
	public LLVMValue Identifier { get; }
}
