/*
 * Declares the type side of a module. An ITypeSystem supplies the fixed scalar types and a
 * registry queried by name. It also has direct factories for alias, pointer, string and unbound
 * array types, and builders for structured, array and interface types that end in Build.
 * Initializers are opaque objects that the type system makes from bytes, element lists, named
 * member lists, references to global values or string bytes. A structured type's class descriptor
 * builder and an interface builder's Build hand out resolvers that fill virtual tables and bind
 * interface slots to IFunction objects.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    [PublicAPI]
    public interface IInitializer
    {
    }

    [PublicAPI]
    public interface IType
    {
        /// <summary>
        /// Two FullyQualifiedName values are equal when their printed forms match ordinally. So a
        /// name made from the parts A and B equals one converted from the string "A.B".
        /// </summary>
        FullyQualifiedName Name { get; }

        [CanBeNull]
        IInitializer DefaultInitializer { get; }
    }

    [PublicAPI]
    public interface ITypeSystem
    {
        [NotNull] IType Bool { get; }
        [NotNull] IType Byte8 { get; }
        [NotNull] IType Byte16 { get; }
        [NotNull] IType Byte32 { get; }
        [NotNull] IType Byte64 { get; }
        [NotNull] IType Int8 { get; }
        [NotNull] IType Int16 { get; }
        [NotNull] IType Int32 { get; }
        [NotNull] IType Int64 { get; }
        [NotNull] IType UInt8 { get; }
        [NotNull] IType UInt16 { get; }
        [NotNull] IType UInt32 { get; }
        [NotNull] IType UInt64 { get; }
        [NotNull] IType Float { get; }
        [NotNull] IType Double { get; }
        [NotNull] IType Char { get; }
        [NotNull] IType WChar { get; }

        /// <summary>
        /// Types added here can be found again with GetType, which returns null for a name that has
        /// no type.
        /// </summary>
        void AddType([NotNull] IType type);

        /// <returns>The type added under the name, or null.</returns>
        [CanBeNull]
        IType GetType(in FullyQualifiedName name);

        [NotNull]
        IType CreateAliasType(FullyQualifiedName name, [NotNull] IType baseType);

        [NotNull]
        IType CreatePointerType(in FullyQualifiedName name, [NotNull] IType pointeeType);

        [NotNull]
        IType CreateStringType(FullyQualifiedName name, [NotNull] IType charType, uint capacity);

        /// <summary>
        /// Unbound arrays get only a dimension count, whereas IArrayTypeBuilder.AddDimension gives
        /// each dimension its bounds.
        /// </summary>
        [NotNull]
        IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, [NotNull] IType elementType);

        [NotNull]
        IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name);

        [NotNull]
        IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, [NotNull] IType elementType);

        [NotNull]
        IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name);

        [NotNull]
        IInitializer CreateScalarInitializer([NotNull] IType type, [NotNull] IReadOnlyList<byte> bytes);

        [NotNull]
        IInitializer CreateArrayInitializer([NotNull] IType type, [NotNull, ItemNotNull] IEnumerable<IInitializer> elementInitializers);

        /// <summary>
        /// Member initializers are keyed by member name in a list of pairs.
        /// </summary>
        [NotNull]
        IInitializer CreateStructuredTypeInitializer([NotNull] IType type,
            [NotNull] IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers);

        /// <summary>
        /// The value is meant to be a global one, for example what IModule.CreateGlobalVariable
        /// returns.
        /// </summary>
        [NotNull]
        IInitializer CreateReferenceInitializer([NotNull] IType type, [NotNull] IValue globalValue);

        /// <summary>
        /// The string's initial value is a byte array, unlike the read-only byte list of the scalar
        /// initializer.
        /// </summary>
        [NotNull]
        IInitializer CreateStringInitializer([NotNull] IType stringType, [NotNull] byte[] initialValue);
    }

    [PublicAPI]
    public interface IStructuredTypeBuilder
    {
        [NotNull]
        IStructuredTypeBuilder AddAttribute(in Attribute attribute);

        [NotNull]
        IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute, [NotNull] string name);

        /// <summary>Adds the member that has to come first; fails when there are members already.</summary>
        [NotNull]
        IStructuredTypeBuilder AddStartMember([NotNull] string name, [NotNull] IType memberType, [CanBeNull] IInitializer defaultInitializer = null);

        [NotNull]
        IStructuredTypeBuilder AddMember([NotNull] string name, [NotNull] IType memberType, [CanBeNull] IInitializer defaultInitializer = null);

        /// <summary>
        /// Gives the builder for the class side of the type. Its Build returns the resolver for the
        /// class's virtual functions.
        /// </summary>
        [NotNull]
        IClassDescriptorBuilder GetClassDescriptorBuilder();

        /// <summary>The type being built, to be used (e.g. behind pointers) before <see cref="Build"/>.</summary>
        [NotNull]
        IType GetForwardDeclaration();

        [NotNull]
        IType Build();
    }

    [PublicAPI]
    public interface IArrayTypeBuilder
    {
        [NotNull]
        IArrayTypeBuilder AddAttribute(in Attribute attribute);

        /// <summary>
        /// Each call adds one dimension with its lower and upper bound, so a two-dimensional array
        /// takes two calls.
        /// </summary>
        [NotNull]
        IArrayTypeBuilder AddDimension(int lowerBound, int upperBound);

        [NotNull]
        IArrayTypeBuilder SetInitializers([NotNull, ItemNotNull] IEnumerable<IInitializer> elementInitializers);

        [NotNull]
        IType Build();
    }

    [PublicAPI]
    public interface IInterfaceTypeBuilder
    {
        [NotNull]
        IInterfaceTypeBuilder AddAttribute(in Attribute attribute);

        [NotNull]
        IInterfaceTypeBuilder AddBaseInterface([NotNull] IType @interface);

        /// <summary>
        /// Sets the number of function slots of the interface, which the resolver from Build then
        /// fills by index.
        /// </summary>
        [NotNull]
        IInterfaceTypeBuilder SetFunctionCount(int count);

        [NotNull]
        IType GetForwardDeclaration();

        (IType interfaceDescriptor, IVirtualFunctionResolver resolver) Build();
    }

    [PublicAPI]
    public interface IClassDescriptorBuilder
    {
        [NotNull]
        IClassDescriptorBuilder SetBaseClass([NotNull] IType baseClass);

        /// <summary>
        /// Returns a separate resolver for each added interface. Its BindImplementations takes the
        /// interface type again, together with the pairs of vtable index and function.
        /// </summary>
        [NotNull]
        IImplementationResolver AddInterface([NotNull] IType interfaceType);

        [NotNull]
        IClassDescriptorBuilder SetVirtualFunctionCount(int count);

        [NotNull]
        IVirtualFunctionResolver Build();
    }

    /// <summary>Fills the slots of a virtual function table.</summary>
    [PublicAPI]
    public interface IVirtualFunctionResolver
    {
        /// <summary>
        /// Each pair puts its function into the table slot at its index.
        /// </summary>
        void ResolveVirtualFunctions([NotNull] IEnumerable<(int index, IFunction function)> functions);
    }

    /// <summary>Binds the functions of a class to the slots of an interface it implements.</summary>
    [PublicAPI]
    public interface IImplementationResolver
    {
        void BindImplementations([NotNull] IType interfaceType, [NotNull] IEnumerable<(int vTableIndex, IFunction function)> implementations);
    }

    /// <summary>Operations on constants, for initializers.</summary>
    [PublicAPI]
    public interface ICompileTimeBuilder
    {
        /// <summary>
        /// Obtained through IModule.GetCompileTimeBuilder. It converts a constant class instance to
        /// another type, for use in initializers.
        /// </summary>
        [NotNull]
        IValue CreateInstanceConvert([NotNull] IType toType, [NotNull] IType fromType, [NotNull] IValue constClassInstance);
    }
}
