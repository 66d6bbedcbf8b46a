/*
 * Declares how a module describes its source for debugging: a DebugLocation marks where a piece of
 * code starts, and the interfaces form a tree that begins at IDebugInfoBuilder.GetRootScope. A
 * scope nests further namespace scopes and records arrays, strings, scalars and global or
 * retentive variables in one call each. For functions, classes, structs and enums it hands out
 * builders that gather their parts and end with their own Build. A class builder also yields
 * function builders for its methods, so a method is described the same way as a free function.
 */
using System;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf.DebugInfo
{
    /// <summary>Where a piece of code starts in its source.</summary>
    [PublicAPI]
    public sealed class DebugLocation
    {
        /// <summary>No source: the source name "unknown" at line and column 0.</summary>
        [NotNull]
        public static DebugLocation None { get; } = new DebugLocation("unknown", 0, 0);

        /// <summary>
        /// Only the source name is checked, and a null one throws ArgumentNullException. Line and
        /// column are stored as given with no range check, so the 0 and 0 of None pass, and so does
        /// any negative value.
        /// </summary>
        public DebugLocation([NotNull] string sourceName, int startLine, int startColumn)
        {
            SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
            StartLine = startLine;
            StartColumn = startColumn;
        }

        /// <summary>The path of the source file.</summary>
        [NotNull]
        public string SourceName { get; }

        public int StartLine { get; }

        public int StartColumn { get; }
    }

    /// <summary>
    /// A module hands this out from GetDebugInfoBuilder, and every description starts at the scope
    /// it returns.
    /// </summary>
    [PublicAPI]
    public interface IDebugInfoBuilder
    {
        [NotNull]
        IDebugScope GetRootScope();
    }

    [PublicAPI]
    public interface IDebugScope
    {
        [NotNull]
        IDebugScope AddNamespaceDI([NotNull] string name);

        [NotNull]
        IFunctionDIBuilder AddFunctionDI([NotNull] IFunction function, [NotNull] DebugLocation location);

        [NotNull]
        IClassDIBuilder AddClassDI([NotNull] IType classType, [NotNull] DebugLocation location);

        [NotNull]
        IStructDIBuilder AddStructDI([NotNull] IType structType, [NotNull] DebugLocation location);

        [NotNull]
        IEnumDIBuilder AddEnumDI([NotNull] IType enumType, [NotNull] DebugLocation location);

        void AddArrayDI([NotNull] IType arrayType, [NotNull] DebugLocation location);

        void AddStringDI([NotNull] IType stringType, [NotNull] DebugLocation location);

        /// <summary>
        /// Scalars are described by a type name and take no DebugLocation, unlike the other type
        /// methods of the scope.
        /// </summary>
        void AddScalarDI([NotNull] IType scalarType, [NotNull] string typeName);

        void AddGlobalVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void AddRetentiveVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);
    }

    [PublicAPI]
    public interface IFunctionDIBuilder
    {
        bool IsVirtual { get; set; }

        void AddThisDI([NotNull] string name, [NotNull] IType type);

        void AddReturnDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void AddParameterDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void AddLocalVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void AddStaticVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void AddRetentiveVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location);

        void Build();
    }

    [PublicAPI]
    public interface IStructDIBuilder
    {
        void AddMemberDI([NotNull] string name, [NotNull] DebugLocation location);

        void Build();
    }

    /// <summary>
    /// Adds methods to the members of a struct builder. Each method builder it returns has its own
    /// Build, apart from the class's Build.
    /// </summary>
    [PublicAPI]
    public interface IClassDIBuilder : IStructDIBuilder
    {
        [NotNull]
        IFunctionDIBuilder AddMethodDI([NotNull] IFunction method, [NotNull] DebugLocation location);
    }

    [PublicAPI]
    public interface IEnumDIBuilder
    {
        void AddValue([NotNull] string name, long value, [NotNull] DebugLocation location);

        void Build();
    }
}
