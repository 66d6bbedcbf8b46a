/*
 * Implements every debug-information interface in one object that records nothing. Each method
 * that returns a scope or builder gives back this same instance, and the other methods have empty
 * bodies. A caller can therefore run the whole sequence, from the root scope through namespaces,
 * functions, classes and enums to Build, without checking whether debug information is on.
 */
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf.DebugInfo
{
    /// <summary>
    /// Debug information off: records nothing. Its root scope and every builder it hands out is this
    /// same null object, so callers need not tell whether debug information is on.
    /// </summary>
    [PublicAPI]
    public sealed class NullDebugInfoBuilder : IDebugInfoBuilder, IDebugScope, IFunctionDIBuilder, IClassDIBuilder, IEnumDIBuilder
    {
        /// <summary>
        /// The private constructor leaves this as the only instance.
        /// </summary>
        [NotNull]
        public static NullDebugInfoBuilder Instance { get; } = new NullDebugInfoBuilder();

        private NullDebugInfoBuilder()
        {
        }

        public IDebugScope GetRootScope() => this;

        public IDebugScope AddNamespaceDI(string name) => this;

        public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location) => this;

        public IClassDIBuilder AddClassDI(IType classType, DebugLocation location) => this;

        public IStructDIBuilder AddStructDI(IType structType, DebugLocation location) => this;

        public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location) => this;

        public void AddArrayDI(IType arrayType, DebugLocation location)
        {
        }

        public void AddStringDI(IType stringType, DebugLocation location)
        {
        }

        public void AddScalarDI(IType scalarType, string typeName)
        {
        }

        public void AddGlobalVariableDI(string name, IType type, DebugLocation location)
        {
        }

        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location)
        {
        }

        /// <summary>
        /// Reads false whatever was assigned, because the setter drops the value.
        /// </summary>
        public bool IsVirtual
        {
            get => false;
            set { }
        }

        public void AddThisDI(string name, IType type)
        {
        }

        public void AddReturnDI(string name, IType type, DebugLocation location)
        {
        }

        public void AddParameterDI(string name, IType type, DebugLocation location)
        {
        }

        public void AddLocalVariableDI(string name, IType type, DebugLocation location)
        {
        }

        public void AddStaticVariableDI(string name, IType type, DebugLocation location)
        {
        }

        /// <summary>
        /// Method builders are this object too, so method descriptions inside a class are dropped
        /// like everything else.
        /// </summary>
        public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location) => this;

        public void AddMemberDI(string name, DebugLocation location)
        {
        }

        public void AddValue(string name, long value, DebugLocation location)
        {
        }

        /// <summary>
        /// This one empty Build serves the function, struct, class and enum builder interfaces at
        /// once.
        /// </summary>
        public void Build()
        {
        }
    }
}
