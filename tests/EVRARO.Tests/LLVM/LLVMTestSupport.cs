using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM;
using Xunit;

// The LLVM target builds every module in LLVM's global context, which is not safe across threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVRARO.Tests.LLVM;

/// <summary>The caller's side of the LLVM target: streams kept in memory, the emitted IR run with lli-14.</summary>
internal sealed class MemoryStreamFactory : IStreamFactory
{
    public Dictionary<string, MemoryStream> Streams { get; } = new();

    /// <summary>
    /// Creating a stream for a path that already exists replaces it, so Text only ever sees what
    /// the latest writer wrote.
    /// </summary>
    public Stream Create(string path) => Streams[path] = new MemoryStream();

    /// <summary>
    /// MemoryStream.ToArray also works after the writer has disposed the stream.
    /// </summary>
    public string Text(string path) => Encoding.UTF8.GetString(Streams[path].ToArray());
}

internal sealed class TestModule
{
    public TestModule(string name, BuilderParams builderParams)
    {
        Builder = new LLVMBuilder(Streams, builderParams);
        Module = Builder.AddModule(name);
        Name = name;
    }

    public MemoryStreamFactory Streams { get; } = new();
    public LLVMBuilder Builder { get; }
    public IModule Module { get; }
    public string Name { get; }
    public ITypeSystem Types => Module.TypeSystem;

    /// <summary>Parameters of a library built without debug information or optimisation, as text and bitcode.</summary>
    public static BuilderParams LibParams() => new()
    {
        CompileToLib = true,
        GenerateDebugInformation = false,
        Optimizations = Optimizations.None,
        OutputFormat = OutputFormat.Text | OutputFormat.Binary,
    };

    /// <summary>Like <see cref="LibParams"/>, but <c>Finish</c> links the runtime modules.</summary>
    public static BuilderParams ExeParams()
    {
        BuilderParams builderParams = LibParams();
        builderParams.CompileToLib = false;
        return builderParams;
    }

    /// <summary>Finishes the module and returns the emitted IR.</summary>
    public string Finish()
    {
        Module.Finish();
        // With NativeTarget left at its default, the IR lies at the root of the streams, without a
        // target folder.
        return Streams.Text(Name + ".ll");
    }

    /// <summary>A function returning INT, with its parameters, and one basic block that the caller fills.</summary>
    public (IFunction Function, IBasicBlockBuilder Block) AddFunction(string name, params Parameter[] parameters)
    {
        // Every function gets the INT output parameter "ret", which Return and RunMain assign and
        // lli reports as the exit code.
        IFunction function = Module.AddFunction(name, new Parameter(Types.Int32, "ret", ParameterDirection.Output), parameters);
        return (function, function.CreateBasicBlockBuilder());
    }

    /// <summary>Assigns the result (if any) to the INT return value "ret", returns and adds the block to the function.</summary>
    public void Return(IFunction function, IBasicBlockBuilder block, IValue result = null)
    {
        // Without a result, "ret" keeps whatever the block assigned to it before.
        if (result != null)
        {
            block.CreateAssign(Types.Int32, function.GetValue("ret"), result);
        }

        block.CreateReturn();
        // The block must end with its return before it is built, because nothing can be added to
        // it afterwards.
        function.AddBasicBlock(block.Build());
    }

    /// <summary>Builds "Main", which returns what <paramref name="body"/> computes, finishes the module and runs it.</summary>
    public int RunMain(Func<IFunction, IBasicBlockBuilder, IValue> body)
    {
        var (main, block) = AddFunction("Main");
        Return(main, block, body(main, block));
        // Main has to be finished before the module is, because Finish writes out the module.
        main.Finish();
        return Run(Finish(), "Main");
    }

    /// <summary>
    /// BitConverter gives the bytes in the host's byte order.
    /// </summary>
    public IValue Int(IFunction function, int value) => function.CreateImmediate(Types.Int32, BitConverter.GetBytes(value));

    /// <summary>
    /// Runs the entry function of the IR with lli-14 and returns its exit code (the function's result).
    /// On a machine that is not x86_64, the x86_64 triple and the CPU attributes of the runtime modules are taken out first.
    /// </summary>
    public static int Run(string ir, string entryFunction)
    {
        // Without the triple, lli-14 uses the host's own. The CPU attributes name x86_64 features,
        // so they are removed too.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            ir = string.Join("\n", ir.Split('\n').Where(line => !line.StartsWith("target triple")));
            ir = Regex.Replace(ir, "\"target-(cpu|features)\"=\"[^\"]*\"", "");
        }

        // A fresh name for every run, so that runs never share a file.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ll");
        File.WriteAllText(file, ir);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("lli-14", $"--entry-function={entryFunction} {file}")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            })!;
            // Standard error is read to its end before waiting, so a child that fills the pipe
            // cannot block the wait.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Any output on standard error fails the test and shows that output.
            Assert.True(error.Length == 0, error);
            // On Linux only the low 8 bits of the exit code survive, so callers compare results
            // masked with 0xFF.
            return process.ExitCode;
        }
        finally
        {
            File.Delete(file);
        }
    }
}
