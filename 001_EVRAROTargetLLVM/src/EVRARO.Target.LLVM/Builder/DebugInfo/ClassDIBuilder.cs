/*
 * Specializes the composite debug-info builder to emit LLVM class types and debug info for methods
 * of a struct-backed class. The base constructor registers a replaceable placeholder type.
 * AddMethodDI creates function debug builders scoped to that placeholder. When the base Build
 * runs, CreateTypeDI produces the final class type, and the base then substitutes it for the
 * placeholder everywhere.
 */
using System;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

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

            // Methods are scoped to the placeholder rather than the final type, so they can be
            // added before Build; the later replace-all-uses points them at the finished class.
            return new FunctionDIBuilder(DebugContext, (Function)method, ReplaceableType, location);
        }

        protected override unsafe LLVMMetadataRef CreateTypeDI(LLVMMetadataRef thisScope, MarshaledString name, LLVMOpaqueMetadata*[] members, ulong sizeInBits, uint maxAlignment)
        {
            fixed (LLVMOpaqueMetadata** elements = members)
            {
                // The class uses its declaration file and start line, offset 0, and the base
                // type's debug info as the derived-from entry, or an empty reference when the
                // struct has no base type.
                return LLVM.DIBuilderCreateClassType(DebugContext.DIBuilder, ParentScope, name.Value, name.Length,
                    DebugLocation.GetFile(DebugContext.DIBuilder), (uint) DebugLocation.StartLine, sizeInBits, maxAlignment, 0,
                    LLVMDIFlags.LLVMDIFlagZero, Struct.BaseType?.TypeDebugInfo ?? default, elements, (uint) members.Length, null, null, null, UIntPtr.Zero);
            }
        }
    }
}
