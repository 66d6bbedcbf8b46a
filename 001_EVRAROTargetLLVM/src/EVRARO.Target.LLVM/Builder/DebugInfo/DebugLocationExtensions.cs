/*
 * Turns a DebugLocation's source name into LLVM file metadata through the shared DIBuilder.
 */
using System.IO;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
   using LLVM = LLVMSharp.Interop.LLVM;

   internal static class DebugLocationExtensions
   {
      public static unsafe LLVMMetadataRef GetFile([NotNull] this DebugLocation location, LLVMDIBuilderRef diBuilder)
      {
         // The path is split into directory and file name, e.g. lib/app.src gives directory lib
         // and file app.src, passed as separate strings to DIBuilderCreateFile.
         string sourceName = location.SourceName;
         using var dir = new MarshaledString(Path.GetDirectoryName(sourceName));
         using var file = new MarshaledString(Path.GetFileName(sourceName));
         return LLVM.DIBuilderCreateFile(diBuilder, file, file.Length, dir, dir.Length);
      }
   }
}
