/*
 * Declares the contracts shared by file, string and in-memory sources: inputs are named source
 * texts, input providers return lists of them for a file pattern, and outputs hand out named
 * streams obtained from output providers.
 */
using JetBrains.Annotations;
using EVRARO.Text;
using System.Collections.Generic;
using System.IO;

namespace EVRARO.IoAbstraction.File
{
    public interface IInput
    {
        [NotNull]
        string Name { get; }

        [NotNull]
        SourceText Content { get; }
    }

    public interface IInputProvider
    {
        [NotNull, ItemNotNull]
        IList<IInput> GetInputs([NotNull] string fileExt);
    }

    public interface IOutput
    {
        [NotNull]
        Stream CreateOrOpenStream([NotNull] string name, bool forceCreate = false, bool truncate = false);

        [NotNull, ItemNotNull]
        IEnumerable<string> EnumerateStreamNames();
    }

    public interface IOutputProvider
    {
        IOutput GetOutput();
    }
}
