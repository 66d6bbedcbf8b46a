/*
 * Builds constant LLVM values that convert a class or interface instance from one type to another
 * at compile time, through one shared instance. CreateInstanceConvert checks its arguments,
 * unwraps matching pointer types to their pointees, and hands off to Convert, which picks a cast
 * by the pair of source and target types. Interface-to-interface casts index into the source
 * interface's inheritance lattice. Class-to-interface casts follow a constant GEP path to the
 * interface vtable. Casts to a struct are plain constant pointer casts, and any other pair throws
 * BuilderException.
 */
using System;
using System.Linq;

using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;

using JetBrains.Annotations;

using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    internal class CompileTimeBuilder : ICompileTimeBuilder
    {
        private CompileTimeBuilder() { }

        public static CompileTimeBuilder Instance { get; } = new CompileTimeBuilder();

        public IValue CreateInstanceConvert(IType toType, IType fromType, IValue constClassInstance)
        {
            if (toType is null)
                throw new ArgumentNullException(nameof(toType));
            if (fromType is null)
                throw new ArgumentNullException(nameof(fromType));
            if (constClassInstance is null)
                throw new ArgumentNullException(nameof(constClassInstance));

            // When both types are pointers, the pointees are matched instead, but the result is
            // cast to a pointer to the target pointee in address space 0.
            var converted = toType switch
            {
                LLVMPointer toPointerType when fromType is LLVMPointer fromPointerType =>
                    Convert(toPointerType.PointeeType, fromPointerType.PointeeType, constClassInstance, LLVMTypeRef.CreatePointer(toPointerType.PointeeType.Ref, 0u)),

                _ => Convert(toType, fromType, constClassInstance, toType.Ref())
            };

            // constClassInstance must be an LLVMValue or this cast throws, and its
            // reference-semantic flag carries over to the result.
            return new RegisterValue(converted, toType.AsLLVMType(), ((LLVMValue)constClassInstance).UseReferenceSemantic);
        }

        /// <summary>
        /// Arms are tried top to bottom and the first match wins, so a target that is an
        /// LLVMStruct, from any source not matched above, gets a plain pointer cast with no offset.
        /// </summary>
        private static LLVMValueRef Convert([NotNull] IType toType, [NotNull] IType fromType, [NotNull] IValue constClassInstance, LLVMTypeRef toTypeRef) =>
            (fromType, toType) switch
            {
                (LLVMInterfaceDescriptor fromInterfaceType, LLVMInterfaceDescriptor toInterfaceType) => LLVMValueRef.CreateConstPointerCast(CreateCastInterfaceToInterface(toInterfaceType, fromInterfaceType, constClassInstance), toTypeRef),
                (LLVMStruct fromClassType, LLVMPointer { PointeeType: LLVMInterfaceDescriptor toInterfaceType }) => CreateCastClassToInterface(fromClassType, toInterfaceType, constClassInstance),
                (LLVMStruct fromClassType, LLVMInterfaceDescriptor toInterfaceType) => CreateCastClassToInterface(fromClassType, toInterfaceType, constClassInstance),
                (_, LLVMStruct) => LLVMValueRef.CreateConstPointerCast(constClassInstance.Ref(), toTypeRef),
                _ => throw new BuilderException($"Cannot statically convert from {fromType.Name} to {toType.Name}")
            };


        /// <summary>The slot of <paramref name="toInterfaceType"/> in the lattice of <paramref name="fromInterfaceType"/>, as BasicBlockBuilder converts at run time.</summary>
        private static LLVMValueRef CreateCastInterfaceToInterface([NotNull] LLVMInterfaceDescriptor toInterfaceType, [NotNull] LLVMInterfaceDescriptor fromInterfaceType, [NotNull] IValue constInterfaceInstance)
        {
            // A null index means no offset is applied and the reinterpreted pointer is returned as
            // is, while for index 2 the result is a constant GEP to element 2 of that pointer.
            uint? relativeIndexOfInheritanceMemberToLattice = fromInterfaceType.GetRelativeIndexOfInheritanceLatticeMember(toInterfaceType);
            LLVMTypeRef ptrPtrToLatticeInterfaceType = LLVMTypeRef.CreatePointer(LLVMTypeRef.CreatePointer(fromInterfaceType.Ref(), 0u), 0u);
            LLVMValueRef descrsArrayPtrPtr = LLVMValueRef.CreateConstPointerCast(constInterfaceInstance.Ref(), ptrPtrToLatticeInterfaceType);
            return relativeIndexOfInheritanceMemberToLattice != null
                ? LLVMValueRef.CreateConstGEP(descrsArrayPtrPtr, new[] { LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, relativeIndexOfInheritanceMemberToLattice.Value) })
                : descrsArrayPtrPtr;
        }

        private static LLVMValueRef CreateCastClassToInterface([NotNull] LLVMStruct classType, [NotNull] LLVMInterfaceDescriptor interfaceDescriptorType, [NotNull] IValue constClassInstance)
        {
            var (indices, interfaceType) = classType.GetPathToInterfaceVTable(interfaceDescriptorType);

            if (interfaceType is null)
                throw new BuilderException($"{interfaceDescriptorType.Name} and {classType.Name} are in no inheritance relation.");
            
            // The leading 0 steps over the instance pointer itself before indexing into its
            // fields, so a path of [1, 0] becomes GEP indices [0, 1, 0].
            var gepIndices = indices.ToList();
            gepIndices.Insert(0, 0); //starting from the first pointer
            
            var args = gepIndices.Select((i) => LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, i, false))
                                 .ToArray();

            var vtablePtr = LLVMValueRef.CreateConstGEP(constClassInstance.Ref(), args);
            var vtablePtrTypeRef = LLVMTypeRef.CreatePointer(interfaceDescriptorType.Ref(), 0u);
            return LLVMValueRef.CreateConstPointerCast(vtablePtr, vtablePtrTypeRef);
        }
    }
}
