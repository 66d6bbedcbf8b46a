/*
 * Checks how types, initializers and globals come out in LLVM. Some tests run Main through
 * TestModule.RunMain and compare its result; others call Finish and search the IR text for
 * globals, calls and declarations. The tests cover struct members, aliases, array indexing with
 * non-zero lower bounds, pointers, string layouts, initializers set later or for forward-declared
 * types, io variables reached through runtime calls by name, and memory-area variables stored
 * big-endian. Init builds the Int32 scalar initializers that most tests use.
 */
using System.Text;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

public class TypeTests
{
    /// <summary>
    /// x keeps its member initializer 40 and y must start at 0. y := y + 2 is written through
    /// member access, so x + y = 42.
    /// </summary>
    [Fact]
    public void StructMembersKeepTheirInitializersAndAreWrittenThroughMemberAccess()
    {
        var t = new TestModule("Structs", TestModule.LibParams());
        IType point = t.Types.CreateStructuredTypeBuilder("Point")
            .AddMember("x", t.Types.Int32, t.Types.CreateScalarInitializer(t.Types.Int32, BitConverter.GetBytes(40)))
            .AddMember("y", t.Types.Int32)
            .Build();
        // P is created without an initializer, yet x reads 40, so the global takes the struct's
        // member initializers.
        IValue p = t.Module.CreateGlobalVariable("P", point);
        int result = t.RunMain((main, b) =>
        {
            IValue y = b.CreateMemberAccess(point, p, "y");
            b.CreateAssign(t.Types.Int32, y, b.CreateAdd(t.Types.Int32, y, t.Int(main, 2)));
            return b.CreateAdd(t.Types.Int32, b.CreateMemberAccess(point, p, "x"), y);
        });

        Assert.Equal(42, result);
    }

    /// <summary>
    /// The alias is registered once and found by name as the same instance. Adding another type
    /// named MyInt throws, even with a different base type.
    /// </summary>
    [Fact]
    public void AliasTypeIsAddedOnceAndComputesLikeItsBase()
    {
        var t = new TestModule("Aliases", TestModule.LibParams());
        IType myInt = t.Types.CreateAliasType("MyInt", t.Types.Int32);
        t.Types.AddType(myInt);
        Assert.Same(myInt, t.Types.GetType("MyInt"));
        Assert.Throws<BuilderException>(() => t.Types.AddType(t.Types.CreateAliasType("MyInt", t.Types.Int16)));

        int result = t.RunMain((main, b) =>
        {
            IValue v = main.CreateNamedValue("v", myInt, t.Types.CreateScalarInitializer(myInt, BitConverter.GetBytes(40)));
            b.CreateAssign(myInt, main.GetValue("ret"), b.CreateAdd(myInt, v, t.Int(main, 2)));
            // Main assigns "ret" itself and returns null instead of a value, and the result is
            // still 42.
            return null;
        });

        Assert.Equal(42, result);
    }

    /// <summary>A[3..5] := [10, 20, 30]; B[1..2, -1..1] := [1..6]; R : REF_TO ARRAY[*, *] := REF(B).</summary>
    [Theory]
    [InlineData("A[5]", 30)]
    [InlineData("B[2,0]", 5)]
    [InlineData("R^[1,1]", 3)]
    public void ArrayAccessHonoursLowerBounds(string access, int expected)
    {
        // Elements are stored row by row and counted from each lower bound. A[5] sits at 5 - 3 =
        // 2, the third value 30. B[2,0] sits at (2 - 1) * 3 + (0 + 1) = 4, the fifth value 5,
        // where column order would give 4. R^[1,1] reaches B at (1 - 1) * 3 + (1 + 1) = 2, value
        // 3.
        var t = new TestModule("Arrays", TestModule.LibParams());
        IType a = t.Types.CreateArrayTypeBuilder("A3", t.Types.Int32).AddDimension(3, 5)
            .SetInitializers(new[] { 10, 20, 30 }.Select(v => Init(t, v))).Build();
        IType bType = t.Types.CreateArrayTypeBuilder("B23", t.Types.Int32).AddDimension(1, 2).AddDimension(-1, 1)
            .SetInitializers(Enumerable.Range(1, 6).Select(v => Init(t, v))).Build();
        // The unbound type has two dimensions but no bounds, so indexing through R must use B's
        // bounds 1..2 and -1..1.
        IType unbound = t.Types.CreateUnboundArrayType("AnyArray", 2, t.Types.Int32);
        IType refType = t.Types.CreatePointerType("RefAnyArray", unbound);
        IValue aVar = t.Module.CreateGlobalVariable("A", a);
        IValue bVar = t.Module.CreateGlobalVariable("B", bType);
        // R starts out as a reference to B.
        IValue rVar = t.Module.CreateGlobalVariable("R", refType, t.Types.CreateReferenceInitializer(refType, bVar));

        int result = t.RunMain((main, b) =>
        {
            (IType, IValue) I(int i) => (t.Types.Int32, t.Int(main, i));
            return access switch
            {
                "A[5]" => b.CreateArrayAccess(a, aVar, new[] { I(5) }),
                "B[2,0]" => b.CreateArrayAccess(bType, bVar, new[] { I(2), I(0) }),
                _ => b.CreateArrayAccess(unbound, b.CreateDereference(refType, rVar), new[] { I(1), I(1) }),
            };
        });

        Assert.Equal(expected, result);
    }

    /// <summary>
    /// p receives the address of X, and adding 2 through its dereference changes X itself from 40
    /// to 42.
    /// </summary>
    [Fact]
    public void PointerToAGlobalWritesThroughDereference()
    {
        var t = new TestModule("Pointers", TestModule.LibParams());
        IType intPtr = t.Types.CreatePointerType("IntPtr", t.Types.Int32);
        IValue x = t.Module.CreateGlobalVariable("X", t.Types.Int32, Init(t, 40));
        int result = t.RunMain((main, b) =>
        {
            IValue p = main.CreateNamedValue("p", intPtr);
            b.CreateAssign(intPtr, p, b.CreateAddressOf(intPtr, x));
            IValue target = b.CreateDereference(intPtr, p);
            b.CreateAssign(t.Types.Int32, target, b.CreateAdd(t.Types.Int32, target, t.Int(main, 2)));
            return x;
        });

        Assert.Equal(42, result);
    }

    /// <summary>
    /// Only four characters fit, so the data holds "hell" and a terminating zero in an array one
    /// longer than the capacity, and both leading fields are 4 (capacity 4, truncated length 4).
    /// WChar strings use the same layout with i16 fields and elements, here the UTF-16 units 104,
    /// 101, 108, 108.
    /// </summary>
    [Fact]
    public void StringInitializersFillCapacityLengthAndTruncatedData()
    {
        var t = new TestModule("Strings", TestModule.LibParams());
        IType s = t.Types.CreateStringType("S4", t.Types.Char, 4);
        IType w = t.Types.CreateStringType("W4", t.Types.WChar, 4);
        t.Module.CreateGlobalVariable("Str", s, t.Types.CreateStringInitializer(s, Encoding.ASCII.GetBytes("hello")));
        // Encoding.Unicode yields the UTF-16 little-endian bytes of the text.
        t.Module.CreateGlobalVariable("WStr", w, t.Types.CreateStringInitializer(w, Encoding.Unicode.GetBytes("hello")));

        string ir = t.Finish();
        Assert.Contains("@Str = global %S4 { i8 4, i8 4, [5 x i8] c\"hell\\00\" }", ir);
        Assert.Contains("@WStr = global %W4 { i16 4, i16 4, [5 x i16] [i16 104, i16 101, i16 108, i16 108, i16 0] }", ir);
    }

    /// <summary>
    /// 30 + 10 + 2 + 1 + 1 = 44. G and Retained take their initializers at creation, and Later
    /// takes the one set afterwards. Early and the static s in One both take Box's default, where v
    /// is 1.
    /// </summary>
    [Fact]
    public void GlobalsTakeTheirInitializersAlsoWhenSetLater()
    {
        var t = new TestModule("Globals", TestModule.LibParams());
        IValue g = t.Module.CreateGlobalVariable("G", t.Types.Int32, Init(t, 30));
        IValue later = t.Module.CreateGlobalVariable("Later", t.Types.Int32);
        t.Module.SetVariableInitializer("Later", Init(t, 10));
        IValue retained = t.Module.CreateRetentiveVariable("Retained", t.Types.Int32, Init(t, 2));
        // a global and a static value of a type that is not built yet, so has no default initializer
        IStructuredTypeBuilder boxBuilder = t.Types.CreateStructuredTypeBuilder("Box").AddMember("v", t.Types.Int32, Init(t, 1));
        // The forward declaration lets Early and s be declared before Box is built. Their
        // initializers are set after Build, from the default initializer it produces.
        IType box = boxBuilder.GetForwardDeclaration();
        IValue early = t.Module.CreateGlobalVariable("Early", box);
        var (one, b1) = t.AddFunction("One");
        IValue s = one.CreateStaticNamedValue("s", box);
        boxBuilder.Build();
        t.Module.SetVariableInitializer("Early", box.DefaultInitializer);
        one.SetValueInitializer("s", box.DefaultInitializer);
        t.Return(one, b1, b1.CreateMemberAccess(box, s, "v"));
        one.Finish();
        Assert.Equal(44, t.RunMain((main, b) => b.CreateAdd(t.Types.Int32, b.CreateAdd(t.Types.Int32, b.CreateAdd(t.Types.Int32, g, later), retained),
            b.CreateAdd(t.Types.Int32, b.CreateMemberAccess(box, early, "v"), b.CreateCall(one, Array.Empty<Argument>())))));
    }

    /// <summary>
    /// Each kind maps to the LLVM integer of its width. Reading and writing Sensor must become
    /// calls to the runtime's get and set functions for that kind, which reference the "$io_Sensor"
    /// global, and the IR must also hold the "Sensor" string.
    /// </summary>
    [Theory]
    [InlineData("Bool", "i1")]
    [InlineData("Byte", "i8")]
    [InlineData("Word", "i16")]
    [InlineData("DWord", "i32")]
    [InlineData("LWord", "i64")]
    public void IoVariableIsReadAndWrittenThroughTheRuntimeByName(string kind, string llvmType)
    {
        var t = new TestModule("Io", TestModule.LibParams());
        IType type = kind switch { "Bool" => t.Types.Bool, "Byte" => t.Types.Byte8, "Word" => t.Types.Byte16, "DWord" => t.Types.Byte32, _ => t.Types.Byte64 };
        var attributes = new AttributeContainer();
        attributes.Add(new Target.Builder.Itf.Attribute("io", null));
        IValue io = t.Module.CreateGlobalVariable("Sensor", type, null, attributes);
        var (main, b) = t.AddFunction("Main");
        IValue local = main.CreateNamedValue("v", type);
        // One read into a local and one write back produce exactly the get call and the set call
        // the regexes look for.
        b.CreateAssign(type, local, io);
        b.CreateAssign(type, io, local);
        t.Return(main, b);
        main.Finish();

        string ir = t.Finish();
        Assert.Contains("c\"Sensor\\00\"", ir);
        // The regexes require the callee, an i8* argument and @"$io_Sensor" on a single line; for
        // set they also require a following value of the kind's LLVM type.
        Assert.Matches($@"call {llvmType} @ax_get{kind}Value\(i8\* [^\n]*@""\$io_Sensor""", ir);
        Assert.Matches($@"call void @ax_set{kind}Value\(i8\* [^\n]*@""\$io_Sensor""[^\n]*, {llvmType} ", ir);
        Assert.Contains($"declare {llvmType} @ax_get{kind}Value(", ir);
        Assert.Contains($"declare void @ax_set{kind}Value(", ir);
    }

    /// <summary>%IW0 := 16#1234; %QX1.3 := TRUE; %MD4 := 16#01020304; then one byte or bit is read back.</summary>
    [Theory]
    [InlineData("%IB0", 0x12)]
    [InlineData("%IX1.2", 1)]
    [InlineData("%QB1", 0x08)]
    [InlineData("%MB7", 0x04)]
    [InlineData("%MD4", 0x04)]
    public void AreaVariablesAreBigEndianAndBoolsSitAtTheirBit(string read, int expected)
    {
        // Globals at the same area and offset share bytes; for example, IB0 and IW0 both sit at
        // input byte 0. Stored big-endian, 0x1234 puts 0x12 in byte 0 and 0x34 = 0b00110100 in
        // byte 1, whose bit 2 is 1. Setting QX1.3 makes output byte 1 0x08, and 0x01020304 at
        // memory bytes 4..7 leaves 0x04 in byte 7.
        var t = new TestModule("Areas", TestModule.ExeParams());
        var ts = t.Types;
        IValue iw0 = t.Module.CreateGlobalVariable("IW0", ts.Byte16, GlobalMemoryArea.Input, new Offset(0, 0));
        IValue qx13 = t.Module.CreateGlobalVariable("QX1_3", ts.Bool, GlobalMemoryArea.Output, new Offset(1, 3));
        IValue md4 = t.Module.CreateGlobalVariable("MD4", ts.Byte32, GlobalMemoryArea.Memory, new Offset(4, 0));
        var vars = new Dictionary<string, (IType, IValue)>
        {
            ["%IB0"] = (ts.Byte8, t.Module.CreateGlobalVariable("IB0", ts.Byte8, GlobalMemoryArea.Input, new Offset(0, 0))),
            ["%IX1.2"] = (ts.Bool, t.Module.CreateGlobalVariable("IX1_2", ts.Bool, GlobalMemoryArea.Input, new Offset(1, 2))),
            ["%QB1"] = (ts.Byte8, t.Module.CreateGlobalVariable("QB1", ts.Byte8, GlobalMemoryArea.Output, new Offset(1, 0))),
            ["%MB7"] = (ts.Byte8, t.Module.CreateGlobalVariable("MB7", ts.Byte8, GlobalMemoryArea.Memory, new Offset(7, 0))),
            ["%MD4"] = (ts.Byte32, md4),
        };
        int result = t.RunMain((main, b) =>
        {
            b.CreateAssign(ts.Byte16, iw0, main.CreateImmediate(ts.Byte16, BitConverter.GetBytes((ushort)0x1234)));
            b.CreateAssign(ts.Bool, qx13, main.CreateImmediate(ts.Bool, new byte[] { 1 }));
            b.CreateAssign(ts.Byte32, md4, main.CreateImmediate(ts.Byte32, BitConverter.GetBytes(0x01020304)));
            var (type, value) = vars[read];
            return b.CreateConvert(ts.Int32, type, value);
        });

        // For %MD4 the whole value 0x01020304 is converted, yet 0x04 is expected, because only the
        // low byte of the result comes back.
        Assert.Equal(expected, result);
    }

    /// <summary>
    /// Builds an Int32 scalar initializer from the bytes BitConverter gives for the value.
    /// </summary>
    private static IInitializer Init(TestModule t, int value) => t.Types.CreateScalarInitializer(t.Types.Int32, BitConverter.GetBytes(value));
}
