/*
 * Fills a vTable's slots with resolved functions. ResolveVirtualFunctions passes each index and
 * function pair to VTableType.Resolve after casting the function to AbstractFunction, so a
 * function of any other type throws InvalidCastException.
 */
using System.Collections.Generic;
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using int_index = System.Int32;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    /// <inheritdoc />
    internal partial class VTableResolver : IVirtualFunctionResolver
    {
        [NotNull]
        private VTableType VTable { get; }

        /// <inheritdoc />
        public VTableResolver([NotNull] VTableType vTable)
        {
            VTable = vTable;
        }

        /// <inheritdoc />
        public void ResolveVirtualFunctions(IEnumerable<(int_index index, IFunction function)> functions)
        {
            foreach (var (index, function) in functions)
            {
                VTable.Resolve(index, (AbstractFunction) function);
            }
        }
    }
}
