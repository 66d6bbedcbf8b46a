using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

public class ModuleTests
{
    [Fact]
    public void CallBetweenFunctionsComputesTheSum()
    {
        var t = new TestModule("Calls", TestModule.LibParams());
        var (add, addBlock) = t.AddFunction("Add", new Parameter(t.Types.Int32, "a"), new Parameter(t.Types.Int32, "b"));
        IValue sum = addBlock.CreateAdd(t.Types.Int32, add.GetValue("a"), add.GetValue("b"));
        addBlock.CreateAssign(t.Types.Int32, add.GetValue("ret"), sum);
        addBlock.CreateReturn();
        add.AddBasicBlock(addBlock.Build());
        add.Finish();

        var (main, mainBlock) = t.AddFunction("Main");
        IValue result = mainBlock.CreateCall(add, new[] { new Argument("a", t.Int(main, 40)), new Argument("b", t.Int(main, 2)) });
        mainBlock.CreateAssign(t.Types.Int32, main.GetValue("ret"), result);
        mainBlock.CreateReturn();
        main.AddBasicBlock(mainBlock.Build());
        main.Finish();

        string ir = t.Finish();
        Assert.Equal(42, TestModule.Run(ir, "Main"));
    }
}
