/*
 * Gives callers the root debug scope of a module, backed by the compile unit from DebugContext.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
   internal class DebugInfoBuilder : IDebugInfoBuilder
   {
      public DebugInfoBuilder([NotNull] DebugContext debugContext, [NotNull] Module module)
      {
         this.DebugContext = debugContext;
         this.Module = module;
      }

      [NotNull]
      private DebugContext DebugContext { get; }
      [NotNull]
      private Module Module { get; }
      [CanBeNull]
      private IDebugScope RootScope { get; set; }

      /// <summary>
      /// Created lazily on the first call and cached, so every later call returns the same scope
      /// instance; nested scopes come from its AddNamespaceDI.
      /// </summary>
      public IDebugScope GetRootScope() => this.RootScope ?? (this.RootScope = new DebugScope(this.Module, this.DebugContext, this.DebugContext.DICompileUnit));
   }
}
