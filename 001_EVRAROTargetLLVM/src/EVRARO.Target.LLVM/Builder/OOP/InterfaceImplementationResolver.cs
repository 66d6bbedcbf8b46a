/*
 * Writes the functions that implement an interface into the vTable of every descriptor instance
 * for that interface. BindImplementations matches instances by reference identity between their
 * descriptor and the given interface type. It then stores each function at its vTable index, so
 * when several types implement the interface, each matching vTable gets the same function at the
 * same index.
 */
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using int_index = System.Int32;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    /// <inheritdoc />
    internal class InterfaceImplementationResolver : IImplementationResolver
    {
        [NotNull]
        private IReadOnlyList<InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; }
        
        /// <inheritdoc />
        public InterfaceImplementationResolver([NotNull] IReadOnlyList<InterfaceDescriptorInstance> interfaceDescriptorInstances)
        {
            InterfaceDescriptorInstances = interfaceDescriptorInstances;
        }

        /// <inheritdoc />
        public void BindImplementations(IType interfaceType, IEnumerable<(int_index vTableIndex, IFunction function)> implementations)
        {
            // select all instances of an interface. One interface instance for each explicit implementor
            foreach (var interfaceDescriptorInstance in InterfaceDescriptorInstances.Where(i => (object)i.Descriptor == (object)interfaceType))
            {
                // The implementations sequence is enumerated once per matching instance, so it
                // must be re-enumerable; a later pair with a repeated index overwrites the earlier
                // one.
                foreach (var (index, func) in implementations)
                {
                    interfaceDescriptorInstance.VTable.VirtualFunctions[index] = (AbstractFunction)func;
                }
            }
        }
    }
}
