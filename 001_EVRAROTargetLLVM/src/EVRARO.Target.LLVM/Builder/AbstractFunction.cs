/*
 * Holds the shared state of a function being emitted into an LLVM module: its qualified and
 * mangled names, call parameters keyed by name, optional return and instance parameters, debug
 * location and attributes. A derived class calls DeclareFunction once it knows the parameters.
 * That call maps each parameter to the LLVM type used to pass it, builds the function type and
 * registers the function in the module, after which Ref holds the native handle. Parameter lookups
 * search the return parameter before the named parameters, and attribute calls go straight to the
 * stored container.
 */
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using EVRARO.Target.LLVM.Extensions;
using Attribute = EVRARO.Target.Builder.Itf.Attribute;

namespace EVRARO.Target.LLVM.Builder
{
    internal abstract class AbstractFunction : IAttributable
    {
        /// <summary>
        /// Only stores its arguments; Ref keeps its default value until DeclareFunction runs.
        /// </summary>
        private protected AbstractFunction(in FullyQualifiedName fullyQualifiedName, string mangledName, [NotNull] ILLVMTypeSystem typeSystem, LLVMModuleRef moduleRef)
        {
            Name          = fullyQualifiedName;
            MangledName   = mangledName;
            TypeSystem    = typeSystem;
            ModuleRef     = moduleRef;
        }

        [NotNull]
        protected ILLVMTypeSystem TypeSystem { get; }
        public LLVMModuleRef ModuleRef { get; }
        public FullyQualifiedName Name { get; }
        [NotNull]
        public IDictionary<string, CallParameter> Parameters { get; } = new Dictionary<string, CallParameter>();
        [NotNull]
        public string MangledName { get; }
        public CallParameter? ReturnParameter { get; protected set; }
        public CallParameter? Instance { get; protected set; }
        [NotNull]
        public DebugLocation DebugLocation { get; set; } = DebugLocation.None;
        public LLVMValueRef Ref { get; private set; }
        protected bool IsFinished { get; set; }

        private AttributeContainer attributes;

        /// <summary>
        /// Indexes the dictionary directly, so an unknown name throws KeyNotFoundException;
        /// TryGetCallParameter is the non-throwing form.
        /// </summary>
        public CallParameter GetParameter(string name) => Parameters[name];

        [NotNull, ItemNotNull]
        protected ILLVMType[] DeclareFunction([CanBeNull] Parameter returnParameter, [NotNull, ItemNotNull] IReadOnlyCollection<Parameter> parameters)
        {
            // Passing types keep the parameters' order, so entry i of the native signature matches
            // parameter i, and the same array is returned to the caller.
            var parameterTypes = GetParameterPassingTypes(parameters).ToArray();
            var nativeTypes = parameterTypes.Select(p => p.Ref).ToArray();

            // A missing return parameter gives a void function. The return type is used as
            // declared, without the pointer rewriting applied to parameters, and the final false
            // makes the function non-variadic.
            var functionType = LLVMTypeRef.CreateFunction(returnParameter?.Type.Ref() ?? LLVMTypeRef.Void, nativeTypes, false);

            Ref = ModuleRef.AddFunction(MangledName, functionType);

            return parameterTypes;
        }

        [NotNull, ItemNotNull]
        private IEnumerable<ILLVMType> GetParameterPassingTypes([CanBeNull, ItemNotNull] IReadOnlyCollection<Parameter> parameters)
            => parameters?.Select(GetParameterPassingType) ?? Enumerable.Empty<ILLVMType>();

        public bool TryGetCallParameter(string name, out CallParameter callParameter)
        {
            // The return parameter is checked first, so a dictionary entry with the same name is
            // never reached here.
            if (ReturnParameter != null)
            {
                if (ReturnParameter.Value.Name == name)
                {
                    callParameter = ReturnParameter.Value;
                    return true;
                }
            }

            if (Parameters.TryGetValue(name, out callParameter))
            {
                return true;
            }

            return false;
        }

        [NotNull]
        private ILLVMType GetParameterPassingType([NotNull] Parameter parameter)
        {
            // Example: an Output parameter of a 32-bit integer type becomes a pointer to that
            // integer, whereas a string type is always replaced by a pointer to its element type,
            // whatever its passing mode or direction.
            var type = parameter.Type.AsLLVMType();

            LLVMString str;
            if ((str = type as LLVMString) != null)
            {
                type = TypeSystem.CreatePointerType(str.ElementType);
            }
            else if (parameter.Passing == ParameterPassing.ByReference || parameter.Direction == ParameterDirection.CopyInOut || parameter.Direction == ParameterDirection.Output)
            {
                type = TypeSystem.CreatePointerType(type);
            }

            return type;
        }

        public IEnumerable<Attribute> GetAttributes() => this.attributes.GetAll();

        public bool TryGetAttribute(string key, out Attribute pragma) => this.attributes.TryGet(key, out pragma);

        public void AddAttribute(in Attribute pragma) => this.attributes.Add(pragma);

        public void SetAttributes(AttributeContainer container) => this.attributes = container;

        void IAttributable.AddAttribute(in Attribute attribute) => AddAttribute(attribute);
    }
}
