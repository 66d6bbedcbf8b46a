using System;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    internal partial class ClassDIBuilder : CompositeTypeDIBuilder, IClassDIBuilder, IStructDIBuilder
    {
        [NotNull]
        private DebugContext DebugContext { get; }
        private LLVMMetadataRef ParentScope { get; }
        [NotNull]
        private DebugLocation DebugLocation { get; }

        public ClassDIBuilder([NotNull] DebugContext debugContext, [NotNull] LLVMStruct @class, LLVMMetadataRef parentScope, DebugLocation debugLocation)
            : base(debugContext, @class, parentScope, debugLocation)
        {
            DebugContext = debugContext;
            ParentScope = parentScope;
            DebugLocation = debugLocation;
        }

        public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            return new FunctionDIBuilder(DebugContext, (Function)method, ReplaceableType, location);
        }
    }
}
