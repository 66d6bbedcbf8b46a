/*
 * Describes fixed-size arrays whose dimensions each have inclusive lower and upper bounds, and
 * builds them. LLVMArrayBuilder collects dimensions and element initializers. Build then nests
 * LLVM array types from the last dimension outward, links one LLVMArrayDimension per dimension
 * into a chain that starts at the first, and asks the type system for a default initializer.
 * LLVMArray answers size questions by walking that chain. A builder is single-use: once Build has
 * been called, every later call on it throws.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using Attribute = EVRARO.Target.Builder.Itf.Attribute;

namespace EVRARO.Target.LLVM.Builder;

internal class LLVMArrayDimension
{
	public LLVMArrayDimension(int lower, int upper, [CanBeNull] LLVMArrayDimension nextDimension)
	{
		Upper = upper;
		NextDimension = nextDimension;
		Lower = lower;

		// LowerValue holds the lower bound as a signed 32-bit LLVM integer constant.
		LowerValue = new RegisterValue(LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong) Lower, true), false);
	}

	public int Upper { get; }

	[CanBeNull]
	public LLVMArrayDimension NextDimension { get; }

	public int Lower { get; }
	public IValue LowerValue { get; }

	/// <summary>
	/// Bounds are inclusive, so (1, 3) gives 3 elements. AddDimension rejects an upper bound below
	/// the lower one, so the smallest count is 1.
	/// </summary>
	public uint Count => (uint) (Upper - Lower + 1);

	/// <summary>
	/// This is the product of the counts of all dimensions after this one. For dimensions (1..3,
	/// 0..4), the first dimension gives 5 and the last gives 1.
	/// </summary>
	public long CountOfElementsOfNextDimensions
	{
		get
		{
			var c = 1L;
			var d = NextDimension;
			while (d != null)
			{
				c *= d.Count;
				d = d.NextDimension;
			}

			return c;
		}
	}
}

internal class LLVMArray : ILLVMType
{
	public LLVMArray(in FullyQualifiedName name, LLVMTypeRef arrayType, ILLVMType elementType,
		[NotNull] LLVMArrayDimension firstDimension)
	{
		Name = name;
		Ref = arrayType;
		ElementType = elementType;
		FirstDimension = firstDimension;
	}

	public FullyQualifiedName Name { get; }

	public LLVMTypeRef Ref { get; }

	public ILLVMType ElementType { get; }
	public bool IsSigned => false;
	public bool IsInteger => false;
	public bool IsChar => false;
	public bool IsScalar => false;

	/// <summary>
	/// Re-enumerates the dimension chain each time it is read.
	/// </summary>
	public int DimensionCount => Dimensions.Count();

	/// <summary>
	/// Multiplies every dimension count together. The chain always has a first link, so the loop
	/// runs at least once. For (1..3, 0..4) the result is 3 * 5 = 15.
	/// </summary>
	public long CountOfElements
	{
		get
		{
			var c = 1L;
			var d = FirstDimension;
			do
			{
				c *= d.Count;
				d = d.NextDimension;
			} while (d != null);

			return c;
		}
	}

	[NotNull]
	public IEnumerable<LLVMArrayDimension> Dimensions
	{
		get
		{
			yield return FirstDimension;
			var dimension = FirstDimension.NextDimension;
			while (dimension != null)
			{
				yield return dimension;
				dimension = dimension.NextDimension;
			}
		}
	}

	[NotNull]
	public LLVMArrayDimension FirstDimension { get; }

	IInitializer? IType.DefaultInitializer => DefaultInitializer;


	public LLVMValueInitializer? DefaultInitializer { get; set; }

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return Name.ToString();
	}

	public LLVMMetadataRef TypeDebugInfo { get; set; }
}

internal class LLVMArrayBuilder : IArrayTypeBuilder
{
	public LLVMArrayBuilder(in FullyQualifiedName name, [NotNull] ILLVMType elementType,
		[NotNull] ILLVMTypeSystem typeSystem)
	{
		Name = name;
		ElementType = elementType;
		TypeSystem = typeSystem;
	}

	public IArrayTypeBuilder AddAttribute(in Attribute attribute)
	{
		CheckBuildingFinished();
		return this;
	}

	public FullyQualifiedName Name { get; }

	[NotNull]
	private ILLVMType ElementType { get; }

	[NotNull]
	private ILLVMTypeSystem TypeSystem { get; }

	/// <summary>
	/// Equal bounds make a one-element dimension. Dimensions are kept in call order, and the first
	/// call becomes the outermost dimension.
	/// </summary>
	public IArrayTypeBuilder AddDimension(int lowerBound, int upperBound)
	{
		CheckBuildingFinished();
		if (upperBound - lowerBound < 0)
		{
			throw new BuilderException("Array dimension must be at least 1 element");
		}

		Dimensions.Add((lowerBound, upperBound));
		return this;
	}

	[NotNull]
	private IList<(int lowerBound, int upperBound)> Dimensions { get; } = new List<(int lowerBound, int upperBound)>();

	public IArrayTypeBuilder SetInitializers(IEnumerable<IInitializer> elementInitializers)
	{
		CheckBuildingFinished();
		ElementInitializers = elementInitializers ?? throw new ArgumentNullException(nameof(elementInitializers));
		return this;
	}

	[NotNull]
	[ItemNotNull]
	private IEnumerable<IInitializer> ElementInitializers { get; set; } = Array.Empty<IInitializer>();

	public IType Build()
	{
		CheckBuildingFinished();
		// Finished is set before the dimension check, so even a Build that throws for zero
		// dimensions leaves the builder unusable.
		Finished = true;

		if (Dimensions.Count == 0)
		{
			throw new BuilderException("Cannot build array with 0 dimensions.");
		}

		var arrayType = ElementType.Ref;
		LLVMArrayDimension first = null;
		// Walks the dimensions from last to first, so each new dimension links to the one built
		// before it and wraps the type built so far. For (1..3, 0..4) with element T this yields
		// [5 x T] and then [3 x [5 x T]], and first ends at the 1..3 dimension.
		foreach (var (lowerBound, upperBound) in Dimensions.Reverse())
		{
			first = new LLVMArrayDimension(lowerBound, upperBound, first);
			arrayType = LLVMTypeRef.CreateArray(arrayType, first.Count);
		}

		var array = new LLVMArray(Name, arrayType, ElementType, first);

		// The element initializers passed here are empty if SetInitializers was never called. The
		// type system's result must be an LLVMValueInitializer, or the cast throws.
		array.DefaultInitializer = (LLVMValueInitializer) TypeSystem.CreateArrayInitializer(array, ElementInitializers);

		return array;
	}

	private bool Finished { get; set; }

	private void CheckBuildingFinished()
	{
		if (Finished)
		{
			throw new BuilderException("Type has already been built. TypeBuilder is invalid.");
		}
	}
}
