using System;
using System.Collections.Generic;
using System.IO;
using EVRARO.Target.Builder.Itf.DebugInfo;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    /// <summary>A target back end: makes the modules of one program.</summary>
    [PublicAPI]
    public interface IBuilder : IDisposable
    {
        [NotNull]
        string TargetId { get; }

        [NotNull]
        IModule AddModule(in FullyQualifiedName fullyQualifiedName);
    }

    [PublicAPI]
    public interface IModule : IFinishable
    {
        FullyQualifiedName Name { get; }

        [NotNull]
        ITypeSystem TypeSystem { get; }

        [NotNull]
        IDebugInfoBuilder GetDebugInfoBuilder();

        [NotNull]
        ICompileTimeBuilder GetCompileTimeBuilder();

        [NotNull]
        IFunction AddFunction(FullyQualifiedName fullyQualifiedName, [CanBeNull] Parameter returnParameter = null,
            [CanBeNull, ItemNotNull] IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());

        [NotNull]
        IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, [CanBeNull] Parameter returnParameter = null,
            [CanBeNull, ItemNotNull] IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());

        [NotNull]
        IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, [NotNull] TaskConfiguration taskConfiguration,
            [CanBeNull] Parameter returnParameter = null, [CanBeNull, ItemNotNull] IReadOnlyList<Parameter> parameters = null,
            AttributeContainer attributes = new AttributeContainer());

        /// <summary>Declares a function defined in another module.</summary>
        [NotNull]
        IFunction AddExternFunction(FullyQualifiedName fullyQualifiedName, [CanBeNull] Parameter returnParameter = null,
            [CanBeNull, ItemNotNull] IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());

        [NotNull]
        IFunction AddPrototypeFunction(FullyQualifiedName name, [CanBeNull] Parameter returnParameter = null,
            [CanBeNull, ItemNotNull] IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());

        [NotNull]
        IValue CreateGlobalVariable(FullyQualifiedName name, [NotNull] IType type, [CanBeNull] IInitializer initializer = null,
            AttributeContainer attributes = default);

        /// <summary>Creates a variable at <paramref name="offset"/> in one of the global memory areas.</summary>
        [NotNull]
        IValue CreateGlobalVariable(FullyQualifiedName name, [NotNull] IType type, GlobalMemoryArea globalMemory, Offset offset);

        [NotNull]
        IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, [NotNull] IType type, [CanBeNull] IInitializer initializer = null);

        void SetVariableInitializer(FullyQualifiedName name, [NotNull] IInitializer initializer);
    }

    /// <summary>Opens the streams that a module writes its output to.</summary>
    [PublicAPI]
    public interface IStreamFactory
    {
        [NotNull]
        Stream Create([NotNull] string path);
    }

    /// <summary>A library linked into the output, with its resources.</summary>
    [PublicAPI]
    public interface ILibrary
    {
        [NotNull]
        string Name { get; }

        /// <returns>The resource's stream, or null when the library has no such resource.</returns>
        [CanBeNull]
        Stream OpenResource([NotNull] string name);
    }

    [PublicAPI]
    public enum NativeTarget
    {
        /// <summary>The platform the builder runs on.</summary>
        Independent,
        x86_64_pc_windows_msvc,
        x86_64_pc_linux_gnu,
        wasm32_wasi,
    }

    [PublicAPI]
    public enum Optimizations
    {
        None,
        Full,
    }

    [PublicAPI]
    [Flags]
    public enum OutputFormat
    {
        Text = 1,
        Binary = 2,
    }

    [PublicAPI]
    public enum GlobalMemoryArea
    {
        Input,
        Output,
        Memory,
    }

    /// <summary>A position in a global memory area: a byte and a bit in it.</summary>
    [PublicAPI]
    public readonly struct Offset
    {
        public Offset(ulong byteOffset, ulong bitOffset)
        {
            ByteOffset = byteOffset;
            BitOffset = bitOffset;
        }

        public ulong ByteOffset { get; }

        public ulong BitOffset { get; }

        public void Deconstruct(out ulong byteOffset, out ulong bitOffset)
        {
            byteOffset = ByteOffset;
            bitOffset = BitOffset;
        }
    }

    /// <summary>How an entry function is scheduled. The LLVM target does not read it.</summary>
    [PublicAPI]
    public enum Scheduling
    {
    }

    /// <summary>The task an entry function runs in. The LLVM target does not read it.</summary>
    [PublicAPI]
    public sealed class TaskConfiguration
    {
    }

    [PublicAPI]
    public class BuilderException : Exception
    {
        public BuilderException([CanBeNull] string message) : base(message)
        {
        }

        public BuilderException([CanBeNull] string message, [CanBeNull] Exception innerException) : base(message, innerException)
        {
        }
    }
}
