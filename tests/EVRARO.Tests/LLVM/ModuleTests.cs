/*
 * Tests the LLVM target's module output and its core instruction builders on small modules built
 * through TestModule. Most tests finish the module, run the IR with lli and compare the exit code
 * with a number chosen so that each part of the computation shows in it. The others inspect what
 * Finish writes: the IR and bitcode files per native target, the target metadata file, and the
 * declarations made for extern and prototype functions. Together they cover parameter directions,
 * arithmetic, comparisons, shifts and conversions, gotos, branches and switches, static, retentive
 * and extern values, intrinsics, and what the builder refuses.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

public class ModuleTests
{
    /// <summary>
    /// Each row gives a native target, the folder its module files are written to, its triple and
    /// the start of its data layout; the Independent target writes to the root folder with the
    /// x86_64 Linux triple.
    /// </summary>
    [Theory]
    [InlineData(NativeTarget.Independent, "", "x86_64-pc-linux-gnu", "e-m:e-p270")]
    [InlineData(NativeTarget.x86_64_pc_linux_gnu, "x86_64_pc_linux_gnu/", "x86_64-pc-linux-gnu", "e-m:e-p270")]
    [InlineData(NativeTarget.x86_64_pc_windows_msvc, "x86_64_pc_windows_msvc/", "x86_64-pc-windows-msvc", "e-m:w-p270")]
    [InlineData(NativeTarget.wasm32_wasi, "wasm32_unknown_wasi/", "wasm32-unknown-wasi", "e-m:e-p:32:32")]
    public void FinishWritesIrBitcodeAndMetaOfTheTargetOnce(NativeTarget target, string folder, string triple, string layout)
    {
        BuilderParams builderParams = TestModule.LibParams();
        builderParams.NativeTarget = target;
        var t = new TestModule("Meta", builderParams);

        // No functions are added; finishing the empty module is enough to write every output.
        t.Module.Finish();

        // Streams are stored under their full path, so the target's folder must prefix the file
        // name.
        string ir = t.Streams.Text(folder + "Meta.ll");
        Assert.Contains($"target triple = \"{triple}\"", ir);
        // Bitcode files begin with the two bytes "BC", so this checks that a binary file was
        // written next to the text.
        Assert.Equal("BC"u8.ToArray(), t.Streams.Streams[folder + "Meta.bc"].ToArray()[..2]);
        // The metadata file is written at the root whatever the target's folder, with the
        // builder's ABI version, the triple and the data layout that the IR also declares.
        LLVMTargetMeta meta = LLVMTargetMetaReader.Read(new MemoryStream(t.Streams.Streams["target-meta-llvm.json"].ToArray()));
        Assert.Equal(LLVMBuilder.CurrentAbiVersion, meta.AbiVersion);
        Assert.Equal(triple, meta.Target);
        Assert.StartsWith(layout, meta.DataLayout);
        Assert.Contains($"target datalayout = \"{meta.DataLayout}\"", ir);
        // A module can be finished only once; the second call throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => t.Module.Finish());
    }

    [Fact]
    public void ParametersOfEachKindPassValuesInAndOut()
    {
        var t = new TestModule("Parameters", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        // One parameter of each kind: by value, output, copy in and out, and input passed by
        // reference.
        var (update, b) = t.AddFunction("Update",
            new Parameter(ts.Int32, "a"),
            new Parameter(ts.Int32, "o", ParameterDirection.Output),
            new Parameter(ts.Int32, "io", ParameterDirection.CopyInOut),
            new Parameter(ts.Int32, "r", ParameterDirection.Input, ParameterPassing.ByReference));
        IValue a = update.GetValue("a");
        // o = 2a, io grows by a, the referenced r by 1, and ret is a + 100.
        b.CreateAssign(ts.Int32, update.GetValue("o"), b.CreateMul(ts.Int32, a, t.Int(update, 2)));
        b.CreateAssign(ts.Int32, update.GetValue("io"), b.CreateAdd(ts.Int32, update.GetValue("io"), a));
        b.CreateAssign(ts.Int32, update.GetValue("r"), b.CreateAdd(ts.Int32, update.GetValue("r"), t.Int(update, 1)));
        b.CreateAssign(ts.Int32, update.GetValue("ret"), b.CreateAdd(ts.Int32, a, t.Int(update, 100)));
        t.Return(update, b);
        update.Finish();

        // Main is added as an entry function here, with a default for its second argument, instead
        // of through TestModule's AddFunction.
        IFunction main = t.Module.AddEntryFunction("Main", default, new Parameter(ts.Int32, "ret", ParameterDirection.Output));
        IBasicBlockBuilder m = main.CreateBasicBlockBuilder();
        IValue o = main.CreateNamedValue("o", ts.Int32);
        IValue io = main.CreateNamedValue("io", ts.Int32, ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(10)));
        IValue r = main.CreateNamedValue("r", ts.Int32, ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(20)));
        IValue result = m.CreateCall(update, new[] { new Argument("a", t.Int(main, 5)), new Argument("o", o), new Argument("io", io), new Argument("r", r) });
        // Subtracting 100 from the result leaves a, so the sum adds a, o, io and r as Update left
        // them: 5 + 10 + 15 + 21 = 51.
        IValue sum = m.CreateAdd(ts.Int32, m.CreateSub(ts.Int32, result, t.Int(main, 100)), m.CreateAdd(ts.Int32, o, m.CreateAdd(ts.Int32, io, r)));
        t.Return(main, m, sum);
        main.Finish();

        // a = 5, o = 10, io = 15, r = 21
        Assert.Equal(51, TestModule.Run(t.Finish(), "Main"));
    }

    /// <summary>
    /// Each row names an operation, its operands and the exit code it must yield; not, rotations,
    /// sext and trunc work on 8-bit values, so their results are read as 0..255.
    /// </summary>
    [Theory]
    [InlineData("add", 7, 3, 10)]
    [InlineData("sub", 7, 3, 4)]
    [InlineData("mul", 7, 3, 21)]
    [InlineData("udiv", 7, 3, 2)]
    [InlineData("and", 6, 3, 2)]
    [InlineData("or", 6, 3, 7)]
    [InlineData("xor", 6, 3, 5)]
    [InlineData("not", 7, 0, 248)]
    [InlineData("gt", 7, 3, 1)]
    [InlineData("ge", 3, 7, 0)]
    [InlineData("lt", 3, 7, 1)]
    [InlineData("le", 7, 3, 0)]
    [InlineData("eq", 7, 7, 1)]
    [InlineData("ne", 7, 7, 0)]
    [InlineData("rotl", 0x81, 1, 0x03)]
    [InlineData("rotr", 0x81, 1, 0xC0)]
    [InlineData("shl", 7, 3, 56)]
    [InlineData("shr", 200, 3, 25)]
    [InlineData("sext", -3, 0, 253)]
    [InlineData("trunc", 300, 0, 44)]
    public void OperationsComputeTheirResults(string operation, int x, int y, int expected)
    {
        var t = new TestModule("Operations", TestModule.ExeParams()); // shifts are runtime functions
        ITypeSystem ts = t.Types;
        int result = t.RunMain((main, b) =>
        {
            // Y is unused by the unary operations.
            IValue X = t.Int(main, x), Y = t.Int(main, y);
            // A single-byte immediate, used by the 8-bit operations.
            IValue Byte(int v) => main.CreateImmediate(ts.Byte8, new[] { (byte)v });
            // Convert takes the target type first, then the source type: a comparison's Bool
            // becomes the Int32 0 or 1.
            IValue Bool(IValue v) => b.CreateConvert(ts.Int32, ts.Bool, v);
            // Worked rows: not 7 on a byte is 0xF8 = 248; rotl 0x81 by 1 is 0x03 and rotr is 0xC0;
            // trunc of 300 to UInt8 is 300 - 256 = 44; sext of -3 gives -3, whose exit code 253 is
            // its low byte.
            return operation switch
            {
                "add" => b.CreateAdd(ts.Int32, X, Y),
                "sub" => b.CreateSub(ts.Int32, X, Y),
                "mul" => b.CreateMul(ts.Int32, X, Y),
                "udiv" => b.CreateDiv(ts.UInt32, X, Y),
                "and" => b.CreateAnd(ts.Int32, X, Y),
                "or" => b.CreateOr(ts.Int32, X, Y),
                "xor" => b.CreateXOr(ts.Int32, X, Y),
                "not" => b.CreateConvert(ts.Int32, ts.Byte8, b.CreateBitwiseNegation(ts.Byte8, Byte(x))),
                "gt" => Bool(b.CreateCompareGreaterThan(ts.Int32, X, Y)),
                "ge" => Bool(b.CreateCompareGreaterEqualThan(ts.Int32, X, Y)),
                "lt" => Bool(b.CreateCompareLessThan(ts.Int32, X, Y)),
                "le" => Bool(b.CreateCompareLessEqualThan(ts.Int32, X, Y)),
                "eq" => Bool(b.CreateCompareEqual(ts.Int32, X, Y)),
                "ne" => Bool(b.CreateCompareNotEqual(ts.Int32, X, Y)),
                "rotl" => b.CreateConvert(ts.Int32, ts.Byte8, b.CreateRotateLeft(ts.Byte8, Byte(x), ts.Byte8, Byte(y))),
                "rotr" => b.CreateConvert(ts.Int32, ts.Byte8, b.CreateRotateRight(ts.Byte8, Byte(x), ts.Byte8, Byte(y))),
                "shl" => b.CreateShiftLeft(ts.Int32, X, ts.Int32, Y),
                "shr" => b.CreateShiftRight(ts.Int32, X, ts.Int32, Y),
                "sext" => b.CreateConvert(ts.Int32, ts.Int8, main.CreateImmediate(ts.Int8, new[] { (byte)(sbyte)x })),
                "trunc" => b.CreateConvert(ts.Int32, ts.UInt8, b.CreateConvert(ts.UInt8, ts.Int32, X)),
                _ => throw new ArgumentException(operation),
            };
        });

        // An unknown operation name fails the test through the ArgumentException thrown in the
        // switch.
        Assert.Equal(expected, result);
    }

    [Fact]
    public void LoopWithIfThenElseAndGotoSumsOneToTen()
    {
        var t = new TestModule("Loop", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        var (main, entry) = t.AddFunction("Main");
        IValue i = main.CreateNamedValue("i", ts.Int32, ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(1)));
        IValue sum = main.CreateNamedValue("sum", ts.Int32);
        // All blocks are created first so their labels exist for forward jumps before any block is
        // built.
        IBasicBlockBuilder condition = main.CreateBasicBlockBuilder(), body = main.CreateBasicBlockBuilder(), done = main.CreateBasicBlockBuilder();

        // entry only jumps to condition, so the loop test has a block of its own that body can
        // jump back to.
        entry.CreateGoto(condition.Label);
        condition.CreateIfThenElse(condition.CreateCompareLessEqualThan(ts.Int32, i, t.Int(main, 10)), body.Label, done.Label);
        body.CreateAssign(ts.Int32, sum, body.CreateAdd(ts.Int32, sum, i));
        body.CreateAssign(ts.Int32, i, body.CreateAdd(ts.Int32, i, t.Int(main, 1)));
        body.CreateGoto(condition.Label);
        done.CreateAssign(ts.Int32, main.GetValue("ret"), sum);
        done.CreateReturn();
        // Blocks are added in order once all are filled; 1 + 2 + … + 10 = 55.
        foreach (IBasicBlockBuilder block in new[] { entry, condition, body, done })
        {
            main.AddBasicBlock(block.Build());
        }
        main.Finish();

        Assert.Equal(55, TestModule.Run(t.Finish(), "Main"));
    }

    [Theory]
    [InlineData(1, 10)]
    [InlineData(2, 20)]
    [InlineData(3, 99)]
    public void SwitchJumpsToTheCaseOfTheSelectorOrTheDefault(int selector, int expected)
    {
        var t = new TestModule("Switch", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        var (main, entry) = t.AddFunction("Main");
        IValue value = main.CreateNamedValue("selector", ts.Int32, ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(selector)));
        // Only the first two entries are switch cases; the third block is the default, which
        // selector 3 reaches and which returns 99.
        var cases = new[] { (1, 10), (2, 20), (0, 99) }.Select(c => (c.Item1, c.Item2, Block: main.CreateBasicBlockBuilder())).ToArray();
        entry.CreateSwitch(ts.Int32, value, new Dictionary<IValue, ILabel>
        {
            [t.Int(main, 1)] = cases[0].Block.Label,
            [t.Int(main, 2)] = cases[1].Block.Label,
        }, cases[2].Block.Label);
        main.AddBasicBlock(entry.Build());
        // Each case block assigns its value to ret and returns.
        foreach (var (_, result, block) in cases)
        {
            t.Return(main, block, t.Int(main, result));
        }
        main.Finish();

        Assert.Equal(expected, TestModule.Run(t.Finish(), "Main"));
    }

    [Fact]
    public void NamedStaticRetentiveAndExternValuesKeepTheirValues()
    {
        var t = new TestModule("Values", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        // Counter adds 1 to its static count and 2 to its retentive total on each call, and
        // returns their sum, so the values carry over between calls.
        var (counter, c) = t.AddFunction("Counter");
        IValue count = counter.CreateStaticNamedValue("count", ts.Int32);
        IValue total = counter.CreateRetentiveNamedValue("total", ts.Int32);
        c.CreateAssign(ts.Int32, count, c.CreateAdd(ts.Int32, count, t.Int(counter, 1)));
        c.CreateAssign(ts.Int32, total, c.CreateAdd(ts.Int32, total, t.Int(counter, 2)));
        t.Return(counter, c, c.CreateAdd(ts.Int32, count, total));
        counter.Finish();

        int result = t.RunMain((main, m) =>
        {
            IValue local = main.CreateNamedValue("local", ts.Int32);
            // The initializer is set by name after the value is created, for the local and for the
            // extern value alike.
            main.SetValueInitializer("local", ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(100)));
            IValue shared = main.CreateExternNamedValue("Shared", ts.Int32);
            main.SetValueInitializer("Shared", ts.CreateScalarInitializer(ts.Int32, BitConverter.GetBytes(5)));
            // An unnamed value of the block; the first two calls are made only to advance count
            // and total.
            IValue temporary = m.CreateValue(ts.Int32);
            m.CreateCall(counter, Array.Empty<Argument>());
            m.CreateCall(counter, Array.Empty<Argument>());
            m.CreateAssign(ts.Int32, temporary, m.CreateCall(counter, Array.Empty<Argument>()));
            // 3 + 6 from the third call, plus local 100 and Shared 5, gives 114.
            return m.CreateAdd(ts.Int32, temporary, m.CreateAdd(ts.Int32, local, shared));
        });

        // the third call: count 3, total 6
        Assert.Equal(114, result);
    }

    [Fact]
    public void ExternAndPrototypeFunctionsAreDeclarationsAndExternCNamesTheSymbol()
    {
        var t = new TestModule("Extern", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        var ret = new Parameter(ts.Int32, "ret", ParameterDirection.Output);
        var x = new[] { new Parameter(ts.Int32, "x") };
        var externC = new AttributeContainer();
        // The llvm:externC attribute replaces the mangled symbol with its value, so Abs is
        // declared as abs.
        externC.Add(new Target.Builder.Itf.Attribute("llvm:externC", "abs"));
        IFunction abs = t.Module.AddExternFunction("Abs", ret, x, externC);
        // Without the attribute, Helper's symbol is the name mangled from its name and parameters,
        // as checked below.
        t.Module.AddExternFunction("Helper", ret, x);
        var externLabs = new AttributeContainer();
        externLabs.Add(new Target.Builder.Itf.Attribute("llvm:externC", "labs"));
        // A prototype with the attribute is also only a declaration, named labs.
        t.Module.AddPrototypeFunction("Proto", ret, x, externLabs);
        var noValue = new AttributeContainer();
        noValue.Add(new Target.Builder.Itf.Attribute("llvm:externC", null));
        // The attribute without a value is refused when the function is added.
        Assert.Throws<BuilderException>(() => t.Module.AddFunction("Broken", ret, x, noValue));

        var (main, b) = t.AddFunction("Main");
        t.Return(main, b, b.CreateCall(abs, new[] { new Argument("x", t.Int(main, -5)) }));
        main.Finish();
        string ir = t.Finish();

        Assert.Contains("declare i32 @abs(i32", ir);
        Assert.Contains("declare i32 @labs(i32", ir);
        Assert.Contains($"declare i32 @\"{new FullyQualifiedName("Helper").MangleFunction(x)}\"(i32", ir);
        // abs(-5) gives 5; lli resolves the declared abs from the C library of its own process.
        Assert.Equal(5, TestModule.Run(ir, "Main"));
    }

    [Fact]
    public void IntrinsicsAreCalledByNameAndAssemblerIsRefused()
    {
        var t = new TestModule("Intrinsics", TestModule.LibParams());
        ITypeSystem ts = t.Types;
        int result = t.RunMain((main, b) =>
        {
            // The immediate's bytes are low byte first, so the value is 0x0300 and byte swapping
            // yields 0x0003 = 3.
            IValue swapped = b.CreateIntrinsicCall("llvm.bswap.i16", new[] { new Argument("id", main.CreateImmediate(ts.Byte16, new byte[] { 0x00, 0x03 })) });
            // An unknown intrinsic name is refused, as are inline assembler in a block and an
            // assembler block in a function.
            Assert.Throws<BuilderException>(() => b.CreateIntrinsicCall("no_such_intrinsic", Array.Empty<Argument>()));
            Assert.Throws<BuilderException>(() => b.AddInlineAssembler("nop"));
            Assert.Throws<BuilderException>(() => main.CreateAssemblerBlock("nop"));
            // The 16-bit result is converted to Int32 so Main can return it.
            return b.CreateConvert(ts.Int32, ts.Byte16, swapped);
        });

        Assert.Equal(3, result);
    }
}
