/*
 * Checks how the debug information and optimisation settings change what the LLVM target emits.
 * One test gives every type, variable and function of a small program a source location, finishes
 * the module and finds the matching debug metadata in the textual IR with regular expressions,
 * following node references from one node to the next. A second test checks that misuse is
 * refused: at once for a bad type, and at module Finish for a call that has no location. The last
 * test builds the same loop program without and with full optimisation, compares the two IR texts
 * and runs both.
 */
using System.Text.RegularExpressions;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

public class DebugInfoTests
{
    /// <summary>
    /// Every location is in the one file src/Program.st, which the emitted DIFile splits into the
    /// filename "Program.st" and the directory "src".
    /// </summary>
    private static DebugLocation At(int line, int column) => new("src/Program.st", line, column);

    /// <summary>
    /// Library parameters from TestModule with only these two settings changed, so the tests differ
    /// from each other in nothing else.
    /// </summary>
    private static BuilderParams Params(bool debug, Optimizations optimizations)
    {
        BuilderParams p = TestModule.LibParams();
        p.GenerateDebugInformation = debug;
        p.Optimizations = optimizations;
        return p;
    }

    [Fact]
    public void DebugInformationDescribesTheProgram()
    {
        // No optimisation, so every node and location given below is still in the IR when it is
        // searched.
        var t = new TestModule("Dbg", Params(true, Optimizations.None));
        ITypeSystem types = t.Types;
        IDebugScope root = t.Module.GetDebugInfoBuilder().GetRootScope();
        // The elementary types get named debug types before anything uses them, so that Area's
        // return value and both of its parameters can refer to the same DINT node.
        root.AddScalarDI(types.Int32, "DINT");
        root.AddScalarDI(types.Int16, "INT");
        root.AddScalarDI(types.Char, "CHAR");
        IDebugScope geo = root.AddNamespaceDI("Geo");

        IType point = types.CreateStructuredTypeBuilder("Point").AddMember("x", types.Int32).AddMember("y", types.Int32).Build();
        // The struct's debug builder is opened before its member entries are added and built after
        // them; the member names are those of the Point type.
        IStructDIBuilder pointDI = geo.AddStructDI(point, At(3, 5));
        pointDI.AddMemberDI("x", At(4, 7));
        pointDI.AddMemberDI("y", At(5, 7));
        pointDI.Build();

        // Color is an alias of Int16; its debug entry is an enumeration whose values carry their
        // own locations, which the test reads back as DW_TAG_enumeration_type and an enumerator
        // Green with value 1.
        IType color = types.CreateAliasType("Color", types.Int16);
        IEnumDIBuilder colorDI = geo.AddEnumDI(color, At(7, 5));
        colorDI.AddValue("Red", 0, At(7, 14));
        colorDI.AddValue("Green", 1, At(7, 19));
        colorDI.Build();

        // One dimension from 1 to 3 of Int32 gives 3 × 32 = 96 bits, which is the size the array
        // node must show.
        IType row = types.CreateArrayTypeBuilder("Row", types.Int32).AddDimension(1, 3).Build();
        geo.AddArrayDI(row, At(9, 5));
        IType text = types.CreateStringType("Text", types.Char, 10);
        geo.AddStringDI(text, At(10, 5));

        // The variable is created first and its debug entry then names it by the same name and
        // type.
        t.Module.CreateGlobalVariable("gOrigin", point);
        geo.AddGlobalVariableDI("gOrigin", point, At(12, 5));

        // a class with a method Get(this) : DINT
        IStructuredTypeBuilder counterBuilder = types.CreateStructuredTypeBuilder("Counter");
        // The class descriptor is built before the member is added, and the type is added to the
        // type system before a pointer type to it is made.
        counterBuilder.GetClassDescriptorBuilder().Build();
        IType counter = counterBuilder.AddMember("count", types.Int32).Build();
        types.AddType(counter);
        IType counterPtr = types.CreatePointerType("CounterRef", counter);
        // Get's debug entry is added through the class builder, so Get's subprogram is scoped to
        // Counter's composite node; the method entry is built before the class entry.
        IClassDIBuilder counterDI = geo.AddClassDI(counter, At(14, 5));
        counterDI.AddMemberDI("count", At(15, 7));
        IFunction get = t.Module.AddFunction("Counter.Get", new Parameter(types.Int32, "ret", ParameterDirection.Output),
            new[] { new Parameter(counterPtr, "this", isInstance: true) });
        IFunctionDIBuilder getDI = counterDI.AddMethodDI(get, At(16, 7));
        // The this parameter appears as argument 1 flagged artificial and object pointer.
        getDI.AddThisDI("this", counterPtr);
        getDI.Build();
        counterDI.Build();
        IBasicBlockBuilder getBlock = get.CreateBasicBlockBuilder();
        // A location set on a block applies to the instructions built after it, here the
        // assignment and return of 5.
        getBlock.SetCurrentInstructionLocation(At(17, 9));
        t.Return(get, getBlock, t.Int(get, 5));
        get.Finish();

        // Area(w, h) : DINT with locals and a static variable; calls Counter.Get
        IFunction area = t.Module.AddFunction("Area", new Parameter(types.Int32, "ret", ParameterDirection.Output),
            new[] { new Parameter(types.Int32, "w"), new Parameter(types.Int32, "h") });
        area.CreateNamedValue("product", types.Int32);
        // The static variable is described as a DIGlobalVariable, not as a local.
        area.CreateStaticNamedValue("calls", types.Int32);
        area.CreateNamedValue("c", counter);
        area.CreateNamedValue("cells", row);
        area.CreateNamedValue("label", text);
        // The named values already exist when their debug entries are added by name and type.
        IFunctionDIBuilder areaDI = geo.AddFunctionDI(area, At(20, 1));
        areaDI.AddParameterDI("w", types.Int32, At(21, 3));
        areaDI.AddParameterDI("h", types.Int32, At(22, 3));
        areaDI.AddLocalVariableDI("product", types.Int32, At(23, 3));
        areaDI.AddLocalVariableDI("c", counter, At(24, 3));
        areaDI.AddLocalVariableDI("cells", row, At(24, 10));
        areaDI.AddLocalVariableDI("label", text, At(24, 20));
        areaDI.AddStaticVariableDI("calls", types.Int32, At(25, 3));
        areaDI.Build();
        IBasicBlockBuilder areaBlock = area.CreateBasicBlockBuilder();
        areaBlock.SetCurrentInstructionLocation(At(27, 3));
        areaBlock.CreateAssign(types.Int32, area.GetValue("product"), areaBlock.CreateMul(types.Int32, area.GetValue("w"), area.GetValue("h")));
        areaBlock.SetCurrentInstructionLocation(At(28, 5));
        // Get takes this as a pointer, so the address of the local c is passed.
        IValue five = areaBlock.CreateCall(get, new[] { new Argument("this", areaBlock.CreateAddressOf(counter, area.GetValue("c"))) });
        t.Return(area, areaBlock, areaBlock.CreateAdd(types.Int32, area.GetValue("product"), five));
        area.Finish();

        string ir = t.Finish();
        Assert.Contains("!DICompileUnit(", ir);
        Assert.Contains("!DIFile(filename: \"Program.st\", directory: \"src\")", ir);
        Assert.Contains("!DINamespace(name: \"Geo\"", ir);
        string areaType = Regex.Match(ir, "!DISubprogram\\(name: \"Area\", [^\\n]*line: 20, type: (![0-9]+),").Groups[1].Value;
        string areaTypes = Regex.Match(ir, $"(?m)^{areaType} = !DISubroutineType\\(types: (![0-9]+)\\)").Groups[1].Value;
        Assert.Matches($"(?m)^{areaTypes} = !{{(![0-9]+), \\1, \\1}}$", ir); // DINT (return), DINT w, DINT h
        // The node number of Counter is captured so the next match can require Get's scope to be
        // exactly that node.
        string counterNode = Regex.Match(ir, "(![0-9]+) = !DICompositeType\\(tag: DW_TAG_structure_type, name: \"Counter\"").Groups[1].Value;
        Assert.Matches($"!DISubprogram\\(name: \"Counter.Get\", [^\\n]*scope: {counterNode}, [^\\n]*line: 16,", ir);
        // Argument numbers count the input parameters from 1 in their order; the output ret is not
        // among them.
        Assert.Matches("!DILocalVariable\\(name: \"w\", arg: 1, [^\\n]*line: 21,", ir);
        Assert.Matches("!DILocalVariable\\(name: \"h\", arg: 2, [^\\n]*line: 22,", ir);
        Assert.Matches("!DILocalVariable\\(name: \"this\", arg: 1, [^\\n]*flags: DIFlagArtificial \\| DIFlagObjectPointer", ir);
        Assert.Matches("!DILocalVariable\\(name: \"product\", [^\\n]*line: 23,", ir);
        Assert.Matches("!DIGlobalVariable\\(name: \"calls\", [^\\n]*line: 25,", ir);
        Assert.Matches("!DIGlobalVariable\\(name: \"gOrigin\", [^\\n]*line: 12,", ir);
        Assert.Matches("!DICompositeType\\(tag: DW_TAG_structure_type, name: \"Point\", [^\\n]*line: 3,", ir);
        // LLVM 14's DIBuilder::createClassType tags a class DW_TAG_structure_type
        Assert.Matches("!DICompositeType\\(tag: DW_TAG_structure_type, name: \"Counter\", [^\\n]*line: 14,", ir);
        Assert.Matches("!DICompositeType\\(tag: DW_TAG_enumeration_type, name: \"Color\", [^\\n]*line: 7,", ir);
        Assert.Contains("!DIEnumerator(name: \"Green\", value: 1)", ir);
        Assert.Matches("!DILocalVariable\\(name: \"cells\", [^\\n]*line: 24,", ir);
        // The array node has no name to match on, so it is found by its tag and its 96-bit size.
        Assert.Matches("!DICompositeType\\(tag: DW_TAG_array_type, baseType: ![0-9]+, size: 96, [^\\n]*elements: ", ir);
        Assert.Matches("!DICompositeType\\(tag: DW_TAG_structure_type, name: \"Text\", [^\\n]*line: 10,", ir);
        Assert.Contains("!DILocation(line: 28, column: 5", ir);
        Assert.Contains("!DILocation(line: 17, column: 9", ir);
    }

    [Fact]
    public void MisusedDebugInformationIsRefused()
    {
        // Debug information is switched on, so the debug builder is active and can refuse.
        var t = new TestModule("Refused", Params(true, Optimizations.None));
        IDebugScope root = t.Module.GetDebugInfoBuilder().GetRootScope();
        // A string debug entry for a type that is not a string type is refused at once with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => root.AddStringDI(t.Types.Int32, At(1, 1)));

        // a call between functions with subprograms but no current location: Finish's verification refuses it
        IFunction callee = t.Module.AddFunction("Callee", new Parameter(t.Types.Int32, "ret", ParameterDirection.Output));
        root.AddFunctionDI(callee, At(1, 1)).Build();
        IBasicBlockBuilder cb = callee.CreateBasicBlockBuilder();
        t.Return(callee, cb, t.Int(callee, 1));
        callee.Finish();
        IFunction main = t.Module.AddFunction("Main", new Parameter(t.Types.Int32, "ret", ParameterDirection.Output));
        // Both functions get subprograms, but no location is ever set on Main's block, so the call
        // built below has no location.
        root.AddFunctionDI(main, At(2, 1)).Build();
        IBasicBlockBuilder mb = main.CreateBasicBlockBuilder();
        t.Return(main, mb, mb.CreateCall(callee, Array.Empty<Argument>()));
        main.Finish();
        // The error comes from the module's Finish, not from either function's Finish, and its
        // message names the missing !dbg.
        BuilderException error = Assert.Throws<BuilderException>(() => t.Module.Finish());
        Assert.Contains("!dbg", error.Message);
    }

    [Fact]
    public void FullOptimisationKeepsTheResult()
    {
        // The same program is built twice, the optimisation level being the only difference.
        string plain = BuildSumOfSquares(Optimizations.None);
        string optimised = BuildSumOfSquares(Optimizations.Full);

        // Unoptimised locals live in stack slots; full optimisation removes them and inlines
        // Square so no call is left, and both versions must still return 1 + 4 + 9 + 16 + 25 = 55.
        Assert.Contains("alloca", plain);
        Assert.DoesNotContain("alloca", optimised);
        Assert.DoesNotContain("call ", optimised);
        Assert.Equal(55, TestModule.Run(plain, "Main"));
        Assert.Equal(55, TestModule.Run(optimised, "Main"));
    }

    /// <summary>Main returns the sum of Square(i) for i = 1..5, computed in a loop.</summary>
    private static string BuildSumOfSquares(Optimizations optimizations)
    {
        var t = new TestModule("Opt", Params(false, optimizations));
        IType dint = t.Types.Int32;
        // Square returns x × x through the ret value that TestModule's Return assigns.
        var (square, sb) = t.AddFunction("Square", new Parameter(dint, "x"));
        t.Return(square, sb, sb.CreateMul(dint, square.GetValue("x"), square.GetValue("x")));
        square.Finish();

        var (main, head) = t.AddFunction("Main");
        // i starts at 1; the loop runs while i ≤ 5.
        IValue i = main.CreateNamedValue("i", dint, t.Types.CreateScalarInitializer(dint, BitConverter.GetBytes(1)));
        IValue sum = main.CreateNamedValue("sum", dint);
        IBasicBlockBuilder body = main.CreateBasicBlockBuilder();
        IBasicBlockBuilder exit = main.CreateBasicBlockBuilder();
        // head is both the entry block and the target of body's jump back; exit is reached once i
        // is 6.
        head.CreateIfThenElse(head.CreateCompareLessEqualThan(dint, i, t.Int(main, 5)), body.Label, exit.Label);
        main.AddBasicBlock(head.Build());
        IValue squared = body.CreateCall(square, new[] { new Argument("x", i) });
        body.CreateAssign(dint, sum, body.CreateAdd(dint, sum, squared));
        body.CreateAssign(dint, i, body.CreateAdd(dint, i, t.Int(main, 1)));
        body.CreateGoto(head.Label);
        main.AddBasicBlock(body.Build());
        // Return builds the exit block and adds it to Main after head and body.
        t.Return(main, exit, sum);
        main.Finish();
        return t.Finish();
    }
}
