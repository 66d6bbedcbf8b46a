/*
 * Tests FullyQualifiedName equality, hashing and string conversion, symbol mangling of overloaded
 * functions, and key lookup in AttributeContainer. Parameter types are TestType instances known
 * only by name, so a mangled symbol can be checked as exact text.
 */
using EVRARO.Target.Builder.Itf;
using Xunit;
using Attribute = EVRARO.Target.Builder.Itf.Attribute;

namespace EVRARO.Tests.Itf
{
    public sealed class BuilderInterfaceTests
    {
        private static readonly IType Int16 = new TestType("Int16");
        private static readonly IType Int32 = new TestType("Int32");

        [Fact]
        public void FullyQualifiedName_IsEqualAndHashedByItsPrintedForm_WhetherBuiltFromPartsOrFromAString()
        {
            var fromParts = new FullyQualifiedName("Main", new[] { "App", "Program" });
            FullyQualifiedName fromString = "App.Program.Main";

            Assert.Equal("App.Program.Main", fromParts.ToString());
            Assert.True(fromParts == new FullyQualifiedName("Main", new[] { "App", "Program" }));
            // A string converts implicitly to a FullyQualifiedName, and its dots split it into the
            // same parts.
            Assert.True(fromParts == fromString);
            Assert.Equal(fromParts.GetHashCode(), fromString.GetHashCode());
            Assert.True(fromParts != new FullyQualifiedName("Other", new[] { "App", "Program" }));
            // Comparison is case-sensitive.
            Assert.NotEqual(fromParts, (FullyQualifiedName)"app.program.main");

            var globals = new Dictionary<FullyQualifiedName, int> { [fromParts] = 1 };
            // A string key finds the entry, so a parsed name must hash like one built from parts.
            Assert.Equal(1, globals["App.Program.Main"]);
            Assert.False(globals.ContainsKey("App.Program"));
        }

        [Fact]
        public void Mangling_GivesOverloadsWithOtherParameterTypesOtherSymbols_AndEqualSignaturesTheSameSymbol()
        {
            FullyQualifiedName name = new FullyQualifiedName("Add", new[] { "Lib" });

            var intInt = name.MangleFunction(new[] { new Parameter(Int32, "a"), new Parameter(Int32, "b") });
            // The static form with a ref name gives the same symbol, so parameter names play no
            // part.
            var intIntRenamed = Mangling.MangleFunction(ref name, new[] { new Parameter(Int32, "x"), new Parameter(Int32, "y") });
            var intShort = name.MangleFunction(new[] { new Parameter(Int32, "a"), new Parameter(Int16, "b") });
            var intByRef = name.MangleFunction(new[] { new Parameter(Int32, "a"), new Parameter(Int32, "b", ParameterDirection.Input, ParameterPassing.ByReference) });
            var none = name.MangleFunction(null);

            Assert.Equal(intInt, intIntRenamed);
            // A null and an empty parameter list must mangle alike.
            Assert.Equal(none, name.MangleFunction(Array.Empty<Parameter>()));
            Assert.Equal(4, new[] { intInt, intShort, intByRef, none }.Distinct().Count());
            // "Lib.Add" is followed by "$$", two letters and the type name for each parameter: the
            // first parameter, with defaults, gives IN, and the second, input by reference, gives
            // IR.
            Assert.Equal("Lib.Add$$INInt32$$IRInt32", intByRef);
        }

        [Fact]
        public void AttributeContainer_FindsAnAddedKey_AndOnAMissingKeyLeavesARefArgumentAlone()
        {
            var empty = new AttributeContainer();
            var attributes = new AttributeContainer();
            attributes.Add(new Attribute("io", "x"));
            attributes.Add(new Attribute("llvm:externC", "puts"));

            Assert.True(attributes.TryGet("llvm:externC", out var found));
            Assert.Equal("puts", found.Value);
            // Attribute keys are case-sensitive.
            Assert.False(attributes.TryGet("LLVM:EXTERNC", out _));
            Assert.False(empty.TryGet("io", out _));
            Assert.Empty(empty.GetAll());

            var byRef = new Attribute("unchanged", "1");
            // On a miss the ref argument keeps its previous key and value.
            Assert.False(attributes.TryGet("missing", ref byRef));
            Assert.Equal("unchanged", byRef.Key);
            Assert.True(attributes.TryGet("io", ref byRef));
            Assert.Equal("x", byRef.Value);
        }

        private sealed class TestType : IType
        {
            public TestType(string name) => Name = name;

            public FullyQualifiedName Name { get; }

            /// <summary>
            /// No test here uses the default initializer.
            /// </summary>
            public IInitializer DefaultInitializer => null;
        }
    }
}
