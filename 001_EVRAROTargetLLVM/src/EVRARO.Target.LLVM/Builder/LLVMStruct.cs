/*
 * Describes a structured type as an LLVM struct together with its member list, an optional base
 * struct and class and interface descriptors. Lookups walk the BaseType chain. Member search
 * climbs until the name is found. The two path methods build lists of member indices that lead
 * from this struct through base levels to an interface field. GetMember and both path methods read
 * Members directly, so it must be set before any lookup.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using static EVRARO.Target.LLVM.Builder.LLVMValue;

namespace EVRARO.Target.LLVM.Builder;

internal partial class LLVMStruct : ILLVMType
{
	public LLVMStruct(in FullyQualifiedName name, LLVMTypeRef @struct)
	{
		Name = name;
		Ref = @struct;
	}

	public LLVMTypeRef Ref { get; }
	public bool IsSigned => false;
	public bool IsInteger => false;

	public bool IsChar => false;

	public bool IsScalar => false;

	public LLVMValueInitializer? DefaultInitializer { get; set; }

	IInitializer? IType.DefaultInitializer => DefaultInitializer;

	public LLVMMetadataRef TypeDebugInfo { get; set; }

	public FullyQualifiedName Name { get; }

	[NotNull]
	[ItemNotNull]
	public IReadOnlyList<LLVMStructField> Members { get; set; }

	[CanBeNull]
	public LLVMStructField? GetMember([NotNull]string name) => Members.FirstOrDefault(m => m.Name == name);

	[CanBeNull]
	public LLVMStruct? BaseType { get; set; }

	/// <summary>
	/// Searches this struct first, then each base in turn. It returns the member together with the
	/// struct that declares it, or (null, null) once the chain runs out.
	/// </summary>
	public (LLVMStructField? member, LLVMStruct? owner) GetMemberRecursive(string name)
	{
		var owner = this;
		var member = GetMember(name);
		while (member == null && owner != null)
		{
			owner = owner.BaseType;
			member = owner?.GetMember(name);
		}

		return (member, owner);
	}

	[CanBeNull]
	public virtual IVTableHolder? VTableHolder => ClassDescriptor;

	[CanBeNull]
	public LLVMClassDescriptor? ClassDescriptor { get; set; }

	public LLVMValueRef ClassDescriptorInstance { get; set; }

	[CanBeNull]
	public IList<InterfaceDescriptorInstance>? InterfaceDescriptorInstances { get; set; }

	/// <summary>
	/// Prefers an instance that matches both the descriptor and the implementing type. Failing
	/// that, it takes the first instance whose descriptor derives from the requested one, whatever
	/// its implementing type. It returns null when no list is set.
	/// </summary>
	[CanBeNull]
	public InterfaceDescriptorInstance? GetInterfaceDescriptorInstance([NotNull] LLVMInterfaceDescriptor descriptor, [NotNull] LLVMStruct implementingType)
	{
		if (InterfaceDescriptorInstances == null)
		{
			return null;
		}

		var instance = InterfaceDescriptorInstances.FirstOrDefault(i => i.Descriptor == descriptor && i.ImplementingType == implementingType);
		if (instance == null)
		{
			instance = InterfaceDescriptorInstances.FirstOrDefault(i => i.Descriptor.IsDerivedFrom(descriptor));
		}

		return instance;
	}

	/// <summary>
	/// Adds one 0 for each step from this struct up to the implementing type, then that type's
	/// interface field index. Two levels up with field index 4 gives [0, 0, 4]. If the implementing
	/// type is not in the chain, the result is empty.
	/// </summary>
	[NotNull]
	public IReadOnlyList<uint> GetPathToInterfaceDescriptorInstance([NotNull] InterfaceDescriptorInstance descriptorInstance)
	{
		var path = new List<uint>();
		var owner = this;
		while (owner != null)
		{
			if (owner == descriptorInstance.ImplementingType)
			{
				break;
			}

			path.Add(0); //vtable 0
			owner = owner.BaseType;
		}

		if (owner != null)
		{
			var m = owner.Members!.GetFieldOfInterfaceType(descriptorInstance.Descriptor);
			path.Add(m!.Idx);
		}

		if (owner == null)
		{
			return Array.Empty<uint>();
		}
		
		
		return path;
	}

	/// <summary>
	/// Appends one index per struct examined: the interface field's index where it is found,
	/// otherwise 0. A field at index 2 in the direct base gives [0, 2]. If no struct has the field,
	/// or the field yields no descriptor, the method returns an empty path and null.
	/// </summary>
	public (IEnumerable<uint> path, LLVMInterfaceDescriptor? descriptor) GetPathToInterfaceVTable([NotNull] LLVMInterfaceDescriptor interfaceDescriptor)
	{
		LLVMInterfaceDescriptor? descriptor = null;
		var path = new List<uint>();

		void Append(LLVMStructField? member) => path.Add(member?.Idx ?? 0);

		var owner = this;
		var m = Members!.GetFieldOfInterfaceType(interfaceDescriptor);
		Append(m);
		while (m == null && owner != null)
		{
			owner = owner.BaseType;

			m = owner?.Members!.GetFieldOfInterfaceType(interfaceDescriptor);

			Append(m);
		}

		if (m != null)
		{
			descriptor = m.AsInterfaceDescriptor();
		}

		if (descriptor == null)
		{
			return (Enumerable.Empty<uint>(), null);
		}

		return (path.AsEnumerable(), descriptor);
	}

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return Name.ToString();
	}
}
