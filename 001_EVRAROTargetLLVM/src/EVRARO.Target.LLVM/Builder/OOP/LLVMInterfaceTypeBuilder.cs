/*
 * Builds an interface descriptor type from a name, a set of base interfaces and a function count.
 * The constructor creates a named LLVM struct as a forward declaration, which
 * GetForwardDeclaration returns at any time. AddBaseInterface and SetFunctionCount configure the
 * descriptor until Build runs. Build attaches the base interfaces and walks the inheritance tree
 * to pick the inherited interfaces that need their own entries. It then gives the descriptor a
 * body with a vTable of byte pointers and returns a resolver over that vTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using Attribute = System.Attribute;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    /// <inheritdoc />
    internal partial class LLVMInterfaceTypeBuilder : IInterfaceTypeBuilder
    {
        [NotNull]
        private ILLVMTypeSystem TypeSystem { get; }

        [NotNull, ItemNotNull]
        private List<LLVMInterfaceDescriptor> BaseInterfaces { get; }
        [NotNull]
        private LLVMInterfaceDescriptor InterfaceDescriptorDecl { get; }

        /// <summary>
        /// This is set only by Build. Once it is true, CheckBuildingFinished makes the mutating
        /// methods and any second Build throw BuilderException.
        /// </summary>
        private bool Finished { get; set; }
        /// <summary>
        /// The number of vTable slots, which stays 0 if SetFunctionCount is never called.
        /// </summary>
        private int FunctionCount { get; set; }

        /// <inheritdoc />
        public LLVMInterfaceTypeBuilder(in FullyQualifiedName name, [NotNull] ILLVMTypeSystem typeSystem, LLVMContextRef context)
        {
            BaseInterfaces = new List<LLVMInterfaceDescriptor>();
            TypeSystem = typeSystem;
            var @ref = context.CreateNamedStruct(name.ToString());
            InterfaceDescriptorDecl = LLVMInterfaceDescriptor.New(in name, name.GetHashCode(), @ref);
        }

        /// <inheritdoc />
        public IInterfaceTypeBuilder AddAttribute(in EVRARO.Target.Builder.Itf.Attribute attribute)
        {
            CheckBuildingFinished();
            return this;
        }

        IInterfaceTypeBuilder IInterfaceTypeBuilder.AddAttribute(in EVRARO.Target.Builder.Itf.Attribute attribute)
        {
            return AddAttribute(in attribute);
        }
        
        /// <inheritdoc />
        public IInterfaceTypeBuilder AddBaseInterface(IType @interface)
        {
            if (@interface == null)
            {
                throw new ArgumentNullException(nameof(@interface));
            }

            CheckBuildingFinished();
            BaseInterfaces.Add((LLVMInterfaceDescriptor) @interface);
            return this;
        }

        /// <inheritdoc />
        public IInterfaceTypeBuilder SetFunctionCount(int count)
        {
            CheckBuildingFinished();
            FunctionCount = count;
            return this;
        }

        /// <inheritdoc />
        public IType GetForwardDeclaration()
        {
            return InterfaceDescriptorDecl;
        }

        /// <inheritdoc />
        public (IType interfaceDescriptor, IVirtualFunctionResolver resolver) Build()
        {
            CheckBuildingFinished();
            // The base interfaces must be attached before BuildInterfaceDescriptor, because its
            // traversal starts from this descriptor's BaseInterfaces.
            InterfaceDescriptorDecl.BaseInterfaces = BaseInterfaces.ToArray();
            var vTable = BuildInterfaceDescriptor();
            // Finished is set only after the descriptor is built, so if building throws, Finished
            // stays false.
            Finished = true;
            return (InterfaceDescriptorDecl, new VTableResolver(vTable));
        }

        private void CheckBuildingFinished()
        {
            if (Finished)
            {
                throw new BuilderException("Type has already been built. TypeBuilder is invalid.");
            }
        }
        
        [NotNull]
        private VTableType BuildInterfaceDescriptor()
        {
            // bfs the inheritance tree
            var queue = new Queue<(LLVMInterfaceDescriptor ifDescriptor, bool doesOverwrite)>();
            // The root goes in with false, so it is never added to its own list of base
            // interfaces.
            queue.Enqueue((InterfaceDescriptorDecl, false));

            var baseInterfaces = new List<LLVMInterfaceDescriptor>();
            
            while (queue.Count > 0)
            {
                var (current, doesOverwrite) = queue.Dequeue();
                if (doesOverwrite)
                {
                    baseInterfaces.Add(current);
                }
                
                // The base at index 0 is enqueued with false and every later base with true, so
                // only bases in non-first positions are collected. For example, with I : A, B and
                // A : C, the queue yields A(false), B(true), C(false) and the result is [B].
                for (var index = 0; index < current.BaseInterfaces.Count; index++)
                {
                    var baseInterface = current.BaseInterfaces[index];
                    // FirstOrDefault yields (null, false) when no match is found, so the condition
                    // holds only for an interface not currently waiting in the queue. An interface
                    // that was already dequeued is not checked here.
                    var (alreadyEnqueued, overwrites) = queue.FirstOrDefault(d => d.ifDescriptor == baseInterface);
                    if (alreadyEnqueued == null && !overwrites)
                    {
                        queue.Enqueue((baseInterface, index > 0));
                    }
                }
            }

            var vFuncPtr = TypeSystem.CreateBytePtr();
            // The vTable has FunctionCount slots, each typed as a byte pointer.
            var vTable = VTableType.New($"$vTable_{InterfaceDescriptorDecl.Name}", vFuncPtr, FunctionCount);
            InterfaceDescriptorDecl.SetBody(TypeSystem, vTable, baseInterfaces);
            return vTable;
        }
    }
}
