// Builds, with the LLVM target, a program whose entry function "Main" returns the greatest common
// divisor of the whole numbers given on the command line, and writes it into the output folder.
using EVRARO.IoAbstraction.File;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Microsoft.Extensions.Logging.Abstractions;

if (args.Length is < 3 or > 4 || !args.Skip(1).All(arg => int.TryParse(arg, out _)))
{
    Console.Error.WriteLine("usage: BuildProgram <output folder> <whole number> <whole number> [<whole number>]");
    return 2;
}

IOutput output = new FolderOutputProvider(args[0], NullLogger.Instance).GetOutput();
if (output == null)
{
    Console.Error.WriteLine($"cannot write to '{args[0]}'");
    return 1;
}

using var builder = new LLVMBuilder(new OutputStreamFactory(output), new BuilderParams());
IModule module = builder.AddModule("Gcd");
IType dint = module.TypeSystem.Int32;

// FUNCTION Gcd : DINT  VAR_INPUT a, b : DINT; END_VAR  VAR t : DINT; END_VAR
//     WHILE b <> 0 DO t := a MOD b; a := b; b := t; END_WHILE; Gcd := a;
IFunction gcd = module.AddFunction("Gcd", new Parameter(dint, "Gcd", ParameterDirection.Output),
    new[] { new Parameter(dint, "a"), new Parameter(dint, "b") });
IValue a = gcd.GetValue("a"), b = gcd.GetValue("b"), t = gcd.CreateNamedValue("t", dint);
IBasicBlockBuilder loop = gcd.CreateBasicBlockBuilder(), body = gcd.CreateBasicBlockBuilder(), done = gcd.CreateBasicBlockBuilder();
loop.CreateIfThenElse(loop.CreateCompareNotEqual(dint, b, gcd.CreateImmediate(dint, BitConverter.GetBytes(0))), body.Label, done.Label);
body.CreateAssign(dint, t, body.CreateMod(dint, a, b));
body.CreateAssign(dint, a, b);
body.CreateAssign(dint, b, t);
body.CreateGoto(loop.Label);
done.CreateAssign(dint, gcd.GetValue("Gcd"), a);
done.CreateReturn();
foreach (IBasicBlockBuilder block in new[] { loop, body, done })
{
    gcd.AddBasicBlock(block.Build());
}
gcd.Finish();

// PROGRAM Main: Main := Gcd(... Gcd(n1, n2) ..., nk)
IFunction main = module.AddEntryFunction("Main", default, new Parameter(dint, "Main", ParameterDirection.Output));
IBasicBlockBuilder code = main.CreateBasicBlockBuilder();
IValue Number(string arg) => main.CreateImmediate(dint, BitConverter.GetBytes(int.Parse(arg)));
IValue result = args.Skip(2).Aggregate(Number(args[1]),
    (left, arg) => code.CreateCall(gcd, new[] { new Argument("a", left), new Argument("b", Number(arg)) }));
code.CreateAssign(dint, main.GetValue("Main"), result);
code.CreateReturn();
main.AddBasicBlock(code.Build());
main.Finish();

module.Finish();
foreach (string name in output.EnumerateStreamNames())
{
    Console.WriteLine(Path.Combine(args[0], name));
}

return 0;

/// <summary>The caller's side of the target: each output stream is a file in the output folder.</summary>
internal sealed class OutputStreamFactory(IOutput output) : IStreamFactory
{
    public Stream Create(string path) => output.CreateOrOpenStream(path, forceCreate: true);
}
