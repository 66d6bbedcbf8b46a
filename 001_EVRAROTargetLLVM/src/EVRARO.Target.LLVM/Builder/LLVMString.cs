/*
 * Models a bounded string as a struct with three members: a maximum capacity, a current length and
 * a character buffer. The constructor checks the requested capacity against a limit chosen by
 * character width; an 8-bit element type counts as the narrow form. It then builds the buffer
 * array and the struct through the type system. The reference, name, initializer and debug info
 * all come from that struct, and the member accessors look up its three fields by name.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder;

internal class LLVMString : ILLVMType
{
	/// <summary>
	/// These are the capacity limits the constructor checks: the first applies to wide strings, the
	/// second to 8-bit strings.
	/// </summary>
	public static uint FIXED_WSTRING_CAPACITY = 16328;
	public static uint FIXED_STRING_CAPACITY = 254;

	public LLVMStruct StringAsStruct { get; }

	public LLVMString(ILLVMTypeSystem typeSystem, FullyQualifiedName name, ILLVMType charType, uint desiredCapacity)
	{
		var isStringNotUnicode = charType.Ref == LLVMTypeRef.Int8;
		if (isStringNotUnicode && desiredCapacity > FIXED_STRING_CAPACITY)
			throw new ArgumentException($"{desiredCapacity} is not supported for STRING.");

		if (!isStringNotUnicode && desiredCapacity > FIXED_WSTRING_CAPACITY)
			throw new ArgumentException($"{desiredCapacity} is not supported for STRING.");

		var structTypeBuilder = typeSystem.CreateStructuredTypeBuilder(ref name);
		// The capacity becomes the initial value of the max-capacity member, as BitConverter bytes
		// in machine byte order. In the 8-bit case it is first narrowed to a byte.
		var maxCapacityBytes = isStringNotUnicode ? BitConverter.GetBytes((short)(byte)desiredCapacity) : BitConverter.GetBytes((ushort)desiredCapacity);
		var arrayBuilder = typeSystem.CreateArrayTypeBuilder(ref name, charType);
		// The bounds 0..capacity are inclusive, so the buffer holds capacity + 1 characters; a
		// capacity of 254 gives 255.
		arrayBuilder.AddDimension(0, (int)desiredCapacity - 1 + 1);// 1 just for padding (to make data aligned by 2)
		var buffer = (LLVMArray)arrayBuilder.Build();

		// Member order fixes the struct layout as capacity, length, then data. Both header members
		// use the character type itself.
		structTypeBuilder.AddMember("$ax.max_cap", charType, typeSystem.CreateScalarInitializer(charType, maxCapacityBytes));
		structTypeBuilder.AddMember("$ax.cur_len", charType, null!);
		structTypeBuilder.AddMember("$ax.data", buffer, null!);


		StringAsStruct = (LLVMStruct)structTypeBuilder.Build();

		ElementType = charType;
		// IsChar is true only when the element type is the type system's own Char instance.
		IsChar = ElementType == typeSystem.Char;
		Capacity = desiredCapacity;
	}

	public bool IsChar { get; }

	public bool IsScalar => false;

	public ILLVMType ElementType { get; }

	public uint Capacity { get; }

	public FullyQualifiedName Name => StringAsStruct.Name;

	LLVMValueInitializer? ILLVMType.DefaultInitializer => StringAsStruct.DefaultInitializer;
	public bool IsInteger => false;

	public IInitializer? DefaultInitializer => StringAsStruct.DefaultInitializer;

	[NotNull]
	public LLVMStructField MaxCapacity => StringAsStruct.GetMember("$ax.max_cap")!;
	[NotNull]
	public LLVMStructField CurrentLength => StringAsStruct.GetMember("$ax.cur_len")!;
	[NotNull]
	public LLVMStructField DataArray => StringAsStruct.GetMember("$ax.data")!;

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return Name.ToString();
	}

	public LLVMMetadataRef TypeDebugInfo
	{
		get => StringAsStruct.TypeDebugInfo;
		set => StringAsStruct.TypeDebugInfo = value;
	}


	public LLVMTypeRef Ref => StringAsStruct.Ref();
	public bool IsSigned => false;
}
