/*
 * Describes a virtual method table as an LLVM array of function pointers with a fixed slot count.
 * Its default initializer fills every slot with the function pointer type's default value, and a
 * parallel managed array records which AbstractFunction occupies each slot. Slots start as null
 * and are filled by Resolve, and GetIndex finds a function's slot in that array.
 */
using System;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    internal class VTableType : LLVMArray
    {
        [NotNull]
        public static VTableType New([NotNull] string name, [NotNull] ILLVMType funcPtrType, int virtualFunctionCount)
        {
            var arrayType = LLVMTypeRef.CreateArray(funcPtrType.Ref, (uint) virtualFunctionCount);
            var tableType = new VTableType(name, arrayType, funcPtrType, new LLVMArrayDimension(0, virtualFunctionCount - 1, null));
            // One default value per slot, so a count of 4 yields a four-element constant array.
            var initializers = Enumerable.Repeat(funcPtrType.DefaultInitializer.InitialValue, virtualFunctionCount).ToArray();

            tableType.FuncPtrType = funcPtrType;
            tableType.DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstArray(funcPtrType.Ref, initializers));
            // The managed slots match the LLVM array length, so Count equals virtualFunctionCount.
            tableType.VirtualFunctions = new AbstractFunction[virtualFunctionCount];
            return tableType;
        }

        private VTableType(in FullyQualifiedName name, LLVMTypeRef arrayType, [NotNull] ILLVMType funcPtrType, [NotNull] LLVMArrayDimension dimension)
            : base(in name, arrayType, funcPtrType, dimension)
        {
        }

        [NotNull]
        public ILLVMType FuncPtrType { get; private set; }

        [NotNull, ItemCanBeNull]
        public AbstractFunction[] VirtualFunctions { get; private set; }

        public int Count => VirtualFunctions.Length;

        /// <summary>
        /// Returns -1 when the function is in no slot, and the lowest slot if it appears in
        /// several.
        /// </summary>
        public int GetIndex([NotNull] AbstractFunction function) => Array.IndexOf(VirtualFunctions, function);

        public void Resolve(int index, [NotNull] AbstractFunction function)
        {
            // With Count 4, index 4 throws here, while 0 to 3 are stored.
            if (index >= Count)
            {
                throw new ArgumentException($"Invalid virtual function index '{index}'. Max index is {Count}", nameof(index));
            }

            // Overwrites any function already held in that slot.
            VirtualFunctions[index] = function;
        }
    }
}
