using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

namespace EVRARO.Tests.LLVM;

/// <summary>Classes with vtables, interfaces implemented by classes, and conversions between their references.</summary>
public class ClassTests
{
    /// <summary>
    /// Implementations holds one resolver per interface, in the order the interfaces were given.
    /// </summary>
    private sealed record Class(IType Type, IVirtualFunctionResolver Resolver, IImplementationResolver[] Implementations);

    /// <summary>An interface, the type of its references, and the methods in its slots.</summary>
    private sealed record Interface(IType Type, IType Ref, IFunction[] Methods);

    /// <summary>I and K with one method each, J : I, K with one more; class C implements J and so I and K.</summary>
    private sealed record Shapes(Interface I, Interface K, Interface J, Class C);

    /// <summary>A class with one member (INT unless given); its descriptor is built before its members, as a front end does.</summary>
    private static Class AddClass(TestModule t, string name, IType baseClass, int virtuals, IType[] interfaces = null, IType member = null)
    {
        IStructuredTypeBuilder sb = t.Types.CreateStructuredTypeBuilder(name);
        IClassDescriptorBuilder cd = sb.GetClassDescriptorBuilder().SetVirtualFunctionCount(virtuals);
        if (baseClass != null)
        {
            cd.SetBaseClass(baseClass);
        }

        IImplementationResolver[] implementations = (interfaces ?? Array.Empty<IType>()).Select(cd.AddInterface).ToArray();
        // The descriptor is built before the struct gets its member and is built.
        IVirtualFunctionResolver resolver = cd.Build();
        IType type = sb.AddMember("x", member ?? t.Types.Int32).Build();
        t.Types.AddType(type);
        return new Class(type, resolver, implementations);
    }

    /// <summary>An interface whose slots hold the methods of its first base, then one method of its own (a prototype).</summary>
    private static Interface AddInterface(TestModule t, string name, params Interface[] bases)
    {
        // Only the first base's methods are copied into the slots; a later base such as K for J
        // keeps a descriptor of its own.
        IFunction[] inherited = bases.Length == 0 ? Array.Empty<IFunction>() : bases[0].Methods;
        IInterfaceTypeBuilder ib = t.Types.CreateInterfaceTypeBuilder(name).SetFunctionCount(inherited.Length + 1);
        foreach (Interface b in bases)
        {
            ib.AddBaseInterface(b.Type);
        }

        var (type, resolver) = ib.Build();
        IType reference = t.Types.CreatePointerType(name + "_REF", type);
        IFunction[] methods = inherited.Append(t.Module.AddPrototypeFunction(name + ".M", new Parameter(t.Types.Int32, "ret", ParameterDirection.Output),
            new[] { new Parameter(reference, "this", isInstance: true) })).ToArray();
        // A method's slot is its index in methods.
        resolver.ResolveVirtualFunctions(methods.Select((m, i) => (i, m)));
        return new Interface(type, reference, methods);
    }

    /// <summary>A method of a class (its instance passed by reference) returning <paramref name="value"/>.</summary>
    private static IFunction Method(TestModule t, string name, IType classType, int value)
    {
        var (f, b) = t.AddFunction(name, new Parameter(classType, "this", ParameterDirection.Input, ParameterPassing.ByReference, isInstance: true));
        b.CreateAssign(t.Types.Int32, f.GetValue("ret"), t.Int(f, value));
        b.CreateReturn();
        f.AddBasicBlock(b.Build());
        f.Finish();
        return f;
    }

    /// <summary>A class that implements J's slots (I's method, J's own) with 1 and 2, and K's slot with 3.</summary>
    private static Class AddImplementation(TestModule t, string name, Interface j, Interface k, IType baseClass = null, IType member = null)
    {
        Class c = AddClass(t, name, baseClass, 0, new[] { j.Type }, member);
        c.Implementations[0].BindImplementations(j.Type, new[] { (0, Method(t, name + ".G", c.Type, 1)), (1, Method(t, name + ".H", c.Type, 2)) });
        // K is a base of J but not in J's slots, so its slot is bound separately through the same
        // resolver.
        c.Implementations[0].BindImplementations(k.Type, new[] { (0, Method(t, name + ".K", c.Type, 3)) });
        return c;
    }

    /// <summary>C implements J and so I and K.</summary>
    private static Shapes AddShapes(TestModule t)
    {
        Interface i = AddInterface(t, "I"), k = AddInterface(t, "K");
        Interface j = AddInterface(t, "J", i, k);
        return new Shapes(i, k, j, AddImplementation(t, "C", j, k));
    }

    /// <summary>L derives from C, implements J again as a front end does for inherited interfaces, and has a member of J's reference type.</summary>
    private static Class AddLinked(TestModule t, Shapes shapes) => AddImplementation(t, "L", shapes.J, shapes.K, shapes.C.Type, shapes.J.Ref);

    /// <summary>Interface calls need the runtime (the forwarding functions compare with null through dyn_cast).</summary>
    private static TestModule Program(string name) => new(name, TestModule.ExeParams());

    /// <summary>
    /// slot indexes itf.Methods, which matches the slots resolved in AddInterface.
    /// </summary>
    private static IValue Call(IBasicBlockBuilder b, Interface itf, int slot, IValue reference) =>
        b.CreateVirtualCall(itf.Methods[slot], new[] { new Argument("this", reference) });

    /// <summary>The values 0..3 as the digits of a number in base 4, so that one exit code shows each of them.</summary>
    private static int Digits(params int[] values) => values.Aggregate((number, v) => number * 4 + v);

    /// <summary>Main returns the values of <paramref name="body"/> as the digits of a number in base 4.</summary>
    private static int RunMain(TestModule t, Func<IFunction, IBasicBlockBuilder, IValue[]> body) =>
        t.RunMain((main, b) => body(main, b).Aggregate((sum, v) => b.CreateAdd(t.Types.Int32, b.CreateMul(t.Types.Int32, sum, t.Int(main, 4)), v)));

    [Fact]
    public void VirtualCallReachesTheOverrideOfTheInstancesClass()
    {
        // A virtual call through a class vtable needs no runtime, unlike the interface tests.
        var t = new TestModule("Virtual", TestModule.LibParams());
        Class @base = AddClass(t, "Base", null, 1);
        Class derived = AddClass(t, "Derived", @base.Type, 1);
        IFunction baseF = Method(t, "Base.F", @base.Type, 1);
        @base.Resolver.ResolveVirtualFunctions(new[] { (0, baseF) });
        // Derived replaces slot 0, so a call naming Base.F through a Base reference to a Derived
        // gives 2, not 1.
        derived.Resolver.ResolveVirtualFunctions(new[] { (0, Method(t, "Derived.F", derived.Type, 2)) });

        int result = RunMain(t, (main, b) =>
        {
            IValue d = main.CreateNamedValue("d", derived.Type, derived.Type.DefaultInitializer);
            IValue asBase = b.CreateConvert(@base.Type, derived.Type, d);
            return new[] { b.CreateVirtualCall(baseF, new[] { new Argument("this", asBase) }) };
        });
        Assert.Equal(2, result);
    }

    [Fact]
    public void CallThroughInterfaceReachesTheImplementingClass()
    {
        var t = Program("Interfaces");
        Shapes shapes = AddShapes(t);
        var (i, k, j, c) = shapes;
        Class l = AddLinked(t, shapes);

        int result = RunMain(t, (main, b) =>
        {
            IValue instance = main.CreateNamedValue("c", c.Type, c.Type.DefaultInitializer);
            IValue linked = main.CreateNamedValue("l", l.Type, l.Type.DefaultInitializer);
            return new[]
            {
                Call(b, i, 0, b.CreateConvert(i.Ref, c.Type, instance)), // the single base shares J's descriptor
                Call(b, j, 1, b.CreateConvert(j.Ref, c.Type, instance)),
                Call(b, k, 0, b.CreateConvert(k.Ref, c.Type, instance)), // the second base has a descriptor of its own
                Call(b, k, 0, b.CreateConvert(k.Ref, l.Type, linked)), // through C's descriptor, not L's member
            };
        });
        // Digits(1, 2, 3, 3) is 111.
        Assert.Equal(Digits(1, 2, 3, 3), result);
    }

    [Fact]
    public void ConversionsBetweenInterfaceReferencesKeepTheInstance()
    {
        var t = Program("Conversions");
        var (i, k, j, c) = AddShapes(t);

        int result = RunMain(t, (main, b) =>
        {
            IValue instance = main.CreateNamedValue("c", c.Type, c.Type.DefaultInitializer);
            IValue iVar = main.CreateNamedValue("i", i.Ref), jVar = main.CreateNamedValue("j", j.Ref);
            b.CreateAssign(j.Ref, jVar, b.CreateConvert(j.Ref, c.Type, instance));
            // J to I from a reference in a register, not a variable
            b.CreateAssign(i.Ref, iVar, b.CreateConvert(i.Ref, j.Ref, b.CreateConvert(j.Ref, c.Type, instance)));
            return new[]
            {
                Call(b, i, 0, iVar),
                Call(b, j, 1, b.CreateUnsafeConvert(j.Ref, i.Ref, iVar)),
                Call(b, k, 0, b.CreateConvert(k.Ref, j.Ref, jVar)),
            };
        });
        // Digits(1, 2, 3) = (1*4+2)*4+3 = 27.
        Assert.Equal(Digits(1, 2, 3), result);
    }

    [Fact]
    public void CompileTimeConversionsTakeTheDescriptorSlots()
    {
        var t = Program("Constants");
        Shapes shapes = AddShapes(t);
        var (_, k, j, _) = shapes;
        Class l = AddLinked(t, shapes);
        ICompileTimeBuilder ct = t.Module.GetCompileTimeBuilder();
        IValue Global(string name, IType type, IValue constant) => t.Module.CreateGlobalVariable(name, type, t.Types.CreateReferenceInitializer(type, constant));
        IValue gl = t.Module.CreateGlobalVariable("gl", l.Type);
        // Conversions of a global's address are constant expressions, usable as global
        // initializers.
        IValue toJ = ct.CreateInstanceConvert(j.Ref, l.Type, gl); // through C's descriptor, not L's member
        IValue gj = Global("gj", j.Ref, toJ);
        IValue gk = Global("gk", k.Ref, ct.CreateInstanceConvert(k.Ref, l.Type, gl));
        IValue gjk = Global("gjk", k.Ref, ct.CreateInstanceConvert(k.Ref, j.Ref, toJ)); // J to its second base

        int result = RunMain(t, (main, b) => new[] { Call(b, j, 1, gj), Call(b, k, 0, gk), Call(b, k, 0, gjk) });
        // Digits(2, 3, 3) = (2*4+3)*4+3 = 47.
        Assert.Equal(Digits(2, 3, 3), result);
    }

    [Fact]
    public void ConversionOfAClassToAnInterfaceItDoesNotImplementIsABuilderException()
    {
        var t = new TestModule("Unrelated", TestModule.LibParams());
        Interface i = AddInterface(t, "I");
        Class d = AddClass(t, "D", null, 0, member: i.Ref); // a member of the interface's type is no implementation
        IValue global = t.Module.CreateGlobalVariable("gd", d.Type);
        var (main, b) = t.AddFunction("Main");
        IValue instance = main.CreateNamedValue("d", d.Type, d.Type.DefaultInitializer);

        // Both the runtime conversion and the compile-time one refuse the class.
        Assert.Throws<BuilderException>(() => b.CreateConvert(i.Ref, d.Type, instance));
        Assert.Throws<BuilderException>(() => t.Module.GetCompileTimeBuilder().CreateInstanceConvert(i.Ref, d.Type, global));
    }
}
