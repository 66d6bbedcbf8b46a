/*
 * Holds a label's text in a public field and returns it from ToString.
 */
using EVRARO.Target.Builder.Itf;

namespace EVRARO.Target.LLVM.Builder;

internal class LLVMLabel : ILabel
{
	public string Label;

	public override string ToString()
	{
		return Label;
	}
}
