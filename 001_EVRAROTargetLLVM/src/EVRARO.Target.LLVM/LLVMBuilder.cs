/*
 * Serves as the entry point of the LLVM target. Each AddModule call creates a module that shares
 * the builder's stream factory and parameters, and records it. Dispose disposes every recorded
 * module and empties the list, so disposing the builder releases all modules it created.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using EVRARO.Target.LLVM.Builder;
using System;
using System.Collections.Generic;
using SemVersion = SemanticVersioning.Version;

namespace EVRARO.Target.LLVM
{
    [PublicAPI]
    public sealed class LLVMBuilder : IBuilder
    {
        [NotNull]
        private IStreamFactory StreamFactory { get; }
        [NotNull]
        private ICollection<IDisposable> Modules { get; } = new List<IDisposable>();
        [NotNull]
        internal BuilderParams BuilderParams { get; }

        /// <summary>
        /// Copied from the static CurrentAbiVersion when the builder is constructed; since that
        /// field is not readonly, assigning it later affects only builders created afterwards.
        /// </summary>
        public SemVersion AbiVersion { get; } = CurrentAbiVersion;

        public static SemVersion CurrentAbiVersion = new SemVersion(3, 0, 0);

        public LLVMBuilder([NotNull] IStreamFactory streamFactory, [NotNull] BuilderParams builderParams)
        {
            // Both dependencies are checked here because every module created later receives them.
            StreamFactory = streamFactory ?? throw new ArgumentNullException(nameof(streamFactory));
            BuilderParams = builderParams ?? throw new ArgumentNullException(nameof(builderParams));
        }

        IModule IBuilder.AddModule(in FullyQualifiedName fullyQualifiedName) => AddModule(fullyQualifiedName);

        public IModule AddModule(in FullyQualifiedName name)
        {
            var module = new Module(name, StreamFactory, BuilderParams);
            Modules.Add(module);

            return module;
        }

        public string TargetId => "llvm";

        public void Dispose()
        {
            foreach (var module in Modules)
            {
                module.Dispose();
            }

            Modules.Clear();
        }
    }
}
