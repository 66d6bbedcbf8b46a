/*
 * Builds small executables through TestModule, runs their Main and checks the value it returns.
 * The tests cover arithmetic that must not trap, rounding, string and array intrinsics, reference
 * comparison, dynamic casts, and the linking of libraries and IR files. Every run goes through
 * RunMain, whose lambda emits Main's body and returns its result value; the Bounds test first
 * builds and finishes a second function that Main then calls. Library tests build a module with
 * Constant, wrap its output streams in an ILibrary and reach its function through the extern
 * declaration in CallExternal. IR-file tests write IR text to a temporary file that is passed as
 * StaticLinkIr.
 */
using System.Text;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

/// <summary>Programs built with CompileToLib = false: the runtime modules, libraries and IR files linked in.</summary>
public class RuntimeTests
{
    /// <summary>
    /// Starts from TestModule's executable parameters and replaces only the linked inputs. A null
    /// library list becomes an empty sequence, and the IR paths pass through as given, which is an
    /// empty array when none are listed because staticLinkIr is a params parameter.
    /// </summary>
    private static BuilderParams ExeParams(IEnumerable<ILibrary> libraries = null, params string[] staticLinkIr)
    {
        BuilderParams p = TestModule.ExeParams();
        p.Libraries = libraries ?? Enumerable.Empty<ILibrary>();
        p.StaticLinkIr = staticLinkIr;
        return p;
    }

    /// <summary>
    /// The expected values fix the runtime's rules. A remainder takes the sign of the dividend (-7
    /// MOD 2 = -1), and division truncates toward zero (-7 / 2 = -3). Division or remainder by zero
    /// yields 0. SHR is a logical shift: -1 (0xFFFFFFFF) shifted right by 28 leaves 0xF = 15, where
    /// an arithmetic shift would give -1.
    /// </summary>
    [Theory]
    [InlineData("MOD", -7, 2, -1)]
    [InlineData("MOD", 7, -2, 1)]
    [InlineData("MOD", 7, 0, 0)]
    [InlineData("DIV", -7, 2, -3)]
    [InlineData("DIV", 7, 0, 0)]
    [InlineData("SHL", 1, 40, 0)]
    [InlineData("SHR", -1, 28, 15)]
    public void DivisionModAndShiftsNeverTrap(string op, int lhs, int rhs, int expected)
    {
        var t = new TestModule("Math", ExeParams());
        int result = t.RunMain((f, b) =>
        {
            IType i = t.Types.Int32;
            IValue l = t.Int(f, lhs), r = t.Int(f, rhs);
            // Any op other than MOD, DIV and SHL falls through to a right shift, so "SHR" needs no
            // case of its own.
            return op switch
            {
                "MOD" => b.CreateMod(i, l, r),
                "DIV" => b.CreateDiv(i, l, r),
                "SHL" => b.CreateShiftLeft(i, l, i, r),
                _ => b.CreateShiftRight(i, l, i, r),
            };
        });
        // Only the low byte of Main's result is compared, so negative expectations are masked too:
        // -1 becomes 255 and -3 becomes 253.
        Assert.Equal(expected & 0xFF, result);
    }

    /// <summary>
    /// Halfway values go to the even neighbour. 2.5 gives 2, which rounding away from zero would
    /// make 3, and -2.5 gives -2, compared as 254.
    /// </summary>
    [Theory]
    [InlineData(2.5, 2)]
    [InlineData(3.5, 4)]
    [InlineData(-2.5, -2)]
    public void RealToIntRoundsHalfToEven(double value, int expected)
    {
        var t = new TestModule("Round", ExeParams());
        // The double reaches the immediate as the bytes BitConverter.GetBytes returns for it.
        int result = t.RunMain((f, b) =>
            b.CreateConvert(t.Types.Int32, t.Types.Double, f.CreateImmediate(t.Types.Double, BitConverter.GetBytes(value))));
        Assert.Equal(expected & 0xFF, result);
    }

    /// <summary>
    /// Assigning the ten-character "HELLO" to a three-character string keeps "HEL", which is less
    /// than "HELLO" (100). Writing position 1 gives "JEL", while the write to position 4 has no
    /// effect, and "JEL" is greater than "HELLO" (50). Reading positions 1 to 4 must give J, E, L
    /// and 0, so the total is 100 + 50 + 10 + 5 + 12 = 177.
    /// </summary>
    [Fact]
    public void StringIsCutComparedAndAccessedByPosition()
    {
        var t = new TestModule("Strings", ExeParams());
        int result = t.RunMain((f, b) =>
        {
            // S3 holds at most three Char elements and S10 holds ten.
            IType s3 = t.Types.CreateStringType("S3", t.Types.Char, 3), s10 = t.Types.CreateStringType("S10", t.Types.Char, 10);
            IValue dest = f.CreateNamedValue("dest", s3), src = f.CreateNamedValue("src", s10,
                t.Types.CreateStringInitializer(s10, Encoding.ASCII.GetBytes("HELLO")));
            // Positions are UInt8 immediates and count from 1, as the write of 'J' over 'H' at
            // position 1 shows.
            IValue Pos(int p) => f.CreateImmediate(t.Types.UInt8, new[] { (byte)p });
            // Reads a character of dest, which is passed under the argument name "src". The value
            // is widened through Byte32 to Int32 so that characters can be added.
            IValue GetAt(int p) => b.CreateConvert(t.Types.Int32, t.Types.Byte32, b.CreateConvert(t.Types.Byte32, t.Types.Char,
                b.CreateIntrinsicCall(KnownIntrinsics.StringGetAt, new[] { new Argument("src", dest), new Argument("pos", Pos(p)) })!));
            // Turns a Bool into 0 or weight, so several checks share one result and each failure
            // changes a distinct part of it.
            IValue Flag(IValue condition, int weight) => b.CreateMul(t.Types.Int32, t.Int(f, weight), b.CreateConvert(t.Types.Int32, t.Types.Bool, condition));
            IValue SetAt(int p, char c) => b.CreateIntrinsicCall(KnownIntrinsics.StringSetAt, new[]
                { new Argument("src", dest), new Argument("pos", Pos(p)), new Argument("value", f.CreateImmediate(t.Types.Char, new[] { (byte)c })) })!;
            // A three-character destination keeps only the first three of "HELLO".
            b.CreateAssign(s3, dest, src); // cut to 'HEL'
            IValue shorterIsLess = Flag(b.CreateCompareLessThan(s3, dest, src), 100);
            SetAt(1, 'J');
            SetAt(4, 'X'); // beyond the length: nothing
            IValue greater = Flag(b.CreateCompareGreaterThan(s3, dest, src), 50); // 'JEL' > 'HELLO'
            IValue chars = b.CreateAdd(t.Types.Int32, b.CreateAdd(t.Types.Int32, GetAt(1), GetAt(2)), b.CreateAdd(t.Types.Int32, GetAt(3), GetAt(4)));
            // Subtracting 3 * 64 keeps the total at 177, inside one byte, where the raw letters
            // plus the flags would reach 219 + 150 = 369.
            return b.CreateAdd(t.Types.Int32, b.CreateAdd(t.Types.Int32, shorterIsLess, greater), b.CreateSub(t.Types.Int32, chars, t.Int(f, 3 * 64)));
        });
        Assert.Equal(100 + 50 + ('J' - 64) + ('E' - 64) + ('L' - 64), result);
    }

    /// <summary>
    /// The expected 16 * 7 + 0 = 112 works out as follows. UPPER_BOUND minus LOWER_BOUND of
    /// dimension 1 is 5 - (-2) = 7 for the array actually passed, and asking for dimension 2 of a
    /// one-dimensional array yields 0. The bounds therefore come from the argument, not from the
    /// unbound parameter type.
    /// </summary>
    [Fact]
    public void BoundsOfAnUnboundArrayParameter()
    {
        var t = new TestModule("Bounds", ExeParams());
        // The unbound type has one Int16 dimension without bounds, while fixedArray spans -2..5.
        IType unbound = t.Types.CreateUnboundArrayType("AnyInts", 1, t.Types.Int16);
        IType fixedArray = t.Types.CreateArrayTypeBuilder("Ints", t.Types.Int16).AddDimension(-2, 5).Build();
        var (bounds, b) = t.AddFunction("Bounds", new Parameter(unbound, "arr", ParameterDirection.Input, ParameterPassing.ByReference));
        // The dimension is a UInt32 immediate made from the bytes of the uint.
        IValue Bound(string intrinsic, uint dimension) => b.CreateIntrinsicCall(intrinsic, new[]
            { new Argument("arrayPointer", bounds.GetValue("arr")), new Argument("dimension", bounds.CreateImmediate(t.Types.UInt32, BitConverter.GetBytes(dimension))) })!;
        // 16 * (UPPER_BOUND(arr, 1) - LOWER_BOUND(arr, 1)) + UPPER_BOUND(arr, 2) (no such dimension: 0)
        IValue span = b.CreateSub(t.Types.Int32, Bound(KnownIntrinsics.UpperBound, 1), Bound(KnownIntrinsics.LowerBound, 1));
        IValue sum = b.CreateAdd(t.Types.Int32, b.CreateMul(t.Types.Int32, t.Int(bounds, 16), span), Bound(KnownIntrinsics.UpperBound, 2));
        // The result goes through the function's "ret" value. The block is added and the function
        // finished before RunMain builds the Main that calls it.
        b.CreateAssign(t.Types.Int32, bounds.GetValue("ret"), sum);
        b.CreateReturn();
        bounds.AddBasicBlock(b.Build());
        bounds.Finish();

        int result = t.RunMain((f, mb) =>
        {
            // Converting the fixed array to the unbound type yields the view that is handed to the
            // by-reference parameter.
            IValue view = mb.CreateConvert(unbound, fixedArray, f.CreateNamedValue("a", fixedArray));
            return mb.CreateCall(bounds, new[] { new Argument("arr", view) })!;
        });
        Assert.Equal(16 * 7 + 0, result);
    }

    /// <summary>
    /// Weights 2 and 1 keep the two comparisons apart. Two references to the same array add 2. Two
    /// arrays with identical bounds must not compare equal, or the result would be 3.
    /// </summary>
    [Fact]
    public void ReferencesToUnboundArraysAreEqualForTheSameArrayOnly()
    {
        var t = new TestModule("ArrayRefs", ExeParams());
        IType fixedArray = t.Types.CreateArrayTypeBuilder("Ints", t.Types.Int16).AddDimension(-2, 5).Build();
        IType refFixed = t.Types.CreatePointerType("RefInts", fixedArray);
        IType refUnbound = t.Types.CreatePointerType("RefAnyInts", t.Types.CreateUnboundArrayType("AnyInts", 1, t.Types.Int16));
        int result = t.RunMain((f, b) =>
        {
            IValue a = f.CreateNamedValue("a", fixedArray), other = f.CreateNamedValue("other", fixedArray);
            // Takes the address as a reference to the fixed array and converts it to a reference
            // to the unbound array, the type the comparisons use.
            IValue Ref(IValue array) => b.CreateConvert(refUnbound, refFixed, b.CreateAddressOf(fixedArray, array));
            IValue Flag(IValue condition, int weight) => b.CreateMul(t.Types.Int32, t.Int(f, weight), b.CreateConvert(t.Types.Int32, t.Types.Bool, condition));
            // the same array: 2; another array with the same bounds: 0
            return b.CreateAdd(t.Types.Int32, Flag(b.CreateCompareEqual(refUnbound, Ref(a), Ref(a)), 2), Flag(b.CreateCompareEqual(refUnbound, Ref(a), Ref(other)), 1));
        });
        Assert.Equal(2, result);
    }

    /// <summary>
    /// B derives from A. A REF_TO A pointing to a B must cast to a non-null REF_TO B (weight 2),
    /// while one pointing to a plain A must cast to NULL. A result of 3 or 0 shows which cast went
    /// wrong.
    /// </summary>
    [Fact]
    public void DynamicCastFollowsTheBaseClassChain()
    {
        var t = new TestModule("Casts", ExeParams());
        // Gives each class a class descriptor, with the base set when one is given, and one Int32
        // member named after the class. The type is then registered with the module's types.
        IType Class(string name, IType baseClass)
        {
            IStructuredTypeBuilder builder = t.Types.CreateStructuredTypeBuilder(name);
            IClassDescriptorBuilder cd = builder.GetClassDescriptorBuilder();
            if (baseClass != null) cd.SetBaseClass(baseClass);
            cd.Build();
            IType type = builder.AddMember("x" + name, t.Types.Int32).Build();
            t.Types.AddType(type);
            return type;
        }
        IType a = Class("A", null), b = Class("B", a);
        IType refA = t.Types.CreatePointerType("RefA", a), refB = t.Types.CreatePointerType("RefB", b);
        int result = t.RunMain((f, mb) =>
        {
            // a REF_TO A that points to an instance of the given class, cast to REF_TO B: 1 when not NULL
            IValue IsB(IType instanceType, string name)
            {
                // The instance's address starts as a reference to its own class and is converted
                // statically to REF_TO A, so the dynamic cast starts from the base type.
                IValue reference = mb.CreateConvert(refA, t.Types.CreatePointerType("Ref" + name, instanceType),
                    mb.CreateAddressOf(instanceType, f.CreateNamedValue(name, instanceType)));
                IValue cast = mb.CreateDynamicConvert(refB, refA, reference);
                // Comparing against a null REF_TO B turns the cast's outcome into 1 or 0.
                return mb.CreateConvert(t.Types.Int32, t.Types.Bool, mb.CreateCompareNotEqual(refB, cast, mb.CreateNullValue(refB)));
            }
            return mb.CreateAdd(t.Types.Int32, mb.CreateMul(t.Types.Int32, t.Int(f, 2), IsB(b, "anB")), IsB(a, "anA"));
        });
        Assert.Equal(2, result);
    }

    /// <summary>A library as a front end hands it in: the files of a module built with CompileToLib = true.</summary>
    private sealed class Library : ILibrary
    {
        /// <summary>
        /// Maps each resource name of the built library module to a copy of its bytes.
        /// </summary>
        private readonly Dictionary<string, byte[]> files;

        public Library(string name, string abiVersion)
        {
            Name = name;
            // The library's function carries the library's name and returns 7.
            TestModule lib = Constant(name, 7);
            files = lib.Streams.Streams.ToDictionary(s => s.Key, s => s.Value.ToArray());
            // Replacing the literal "3.0.0" in the target metadata makes the library claim another
            // ABI version. For example, "3.9.0" keeps the major version and is linked, while
            // "4.0.0" is newer and is refused.
            files["target-meta-llvm.json"] = Encoding.UTF8.GetBytes(
                lib.Streams.Text("target-meta-llvm.json").Replace("\"3.0.0\"", $"\"{abiVersion}\""));
        }

        public string Name { get; }

        /// <summary>
        /// Each open hands out a new stream over the bytes, so a resource can be read more than
        /// once; an unknown name gives null.
        /// </summary>
        public Stream OpenResource(string name) => files.TryGetValue(name, out byte[] bytes) ? new MemoryStream(bytes) : null;
    }

    /// <summary>A module built with CompileToLib = true whose function <paramref name="name"/> returns <paramref name="value"/>.</summary>
    private static TestModule Constant(string name, int value)
    {
        // Built with library parameters, so callers use its output streams rather than running it.
        var t = new TestModule(name, TestModule.LibParams());
        var (f, b) = t.AddFunction(name);
        b.CreateAssign(t.Types.Int32, f.GetValue("ret"), t.Int(f, value));
        b.CreateReturn();
        f.AddBasicBlock(b.Build());
        f.Finish();
        // Once the module is finished, its streams hold "<name>.ll" and the target metadata that
        // Library and the IR tests read.
        t.Finish();
        return t;
    }

    /// <summary>Builds a program whose Main returns what the external function <paramref name="callee"/> returns.</summary>
    private static int CallExternal(BuilderParams builderParams, string callee)
    {
        var t = new TestModule("Program", builderParams);
        // The extern declaration has no inputs and a single Int32 output "ret", the shape Constant
        // builds, and the call's value becomes Main's result.
        IFunction external = t.Module.AddExternFunction(callee, new Parameter(t.Types.Int32, "ret", ParameterDirection.Output));
        return t.RunMain((f, b) => b.CreateCall(external, Array.Empty<Argument>())!);
    }

    [Fact]
    public void LibraryWithTheSameAbiMajorVersionIsLinked()
    {
        // The 7 can only come from the library's function, so it shows the library was linked.
        Assert.Equal(7, CallExternal(ExeParams(new[] { new Library("Lib", "3.9.0") }), "Lib"));
    }

    [Fact]
    public void LibraryWithANewerAbiMajorVersionIsRefused()
    {
        // The refusal surfaces as a BuilderException whose message names the rejected version.
        var e = Assert.Throws<BuilderException>(() => CallExternal(ExeParams(new[] { new Library("Lib", "4.0.0") }), "Lib"));
        Assert.Contains("4.0.0", e.Message);
    }

    private static int LinkIrFile(string extension, string ir)
    {
        // The file gets a unique name in the temp folder and the given extension. The .txt case
        // shows that the extension alone can make a file be refused.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllText(file, ir);
        try
        {
            return CallExternal(ExeParams(null, file), "Eight");
        }
        finally
        {
            // The file is removed even when building throws.
            File.Delete(file);
        }
    }

    [Fact]
    public void StaticLinkIrFileIsLinked()
    {
        // The IR text is the "Eight.ll" stream of a library module whose function Eight returns 8.
        Assert.Equal(8, LinkIrFile(".ll", Constant("Eight", 8).Streams.Text("Eight.ll")));
    }

    /// <summary>
    /// A .txt file is refused for its extension even though it holds valid IR, while a .ll file
    /// with malformed IR fails at parsing.
    /// </summary>
    [Theory]
    [InlineData(".txt", true, "Unsupported LLVM input file")]
    [InlineData(".ll", false, "IR parsing failed")]
    public void StaticLinkIrFileThatIsNoIrIsRefused(string extension, bool validIr, string message)
    {
        string ir = validIr ? Constant("Eight", 8).Streams.Text("Eight.ll") : "define i32 @Eight( {";
        Assert.Contains(message, Assert.Throws<BuilderException>(() => LinkIrFile(extension, ir)).Message);
    }
}
