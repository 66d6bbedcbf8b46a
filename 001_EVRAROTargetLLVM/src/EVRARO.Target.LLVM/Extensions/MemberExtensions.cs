/*
 * Finds the struct field that holds a given interface descriptor among a type's members, also
 * accepting fields whose descriptor derives from it.
 */
using EVRARO.Target.LLVM.Builder;
using EVRARO.Target.LLVM.Builder.OOP;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace EVRARO.Target.LLVM.Extensions
{
    internal static class MemberExtensions
    {
        [CanBeNull]
        public static LLVMStructField GetFieldOfInterfaceType([NotNull, ItemNotNull] this IReadOnlyList<LLVMStructField> members, [NotNull] LLVMInterfaceDescriptor interfaceDescriptor)
        {
            for (int i = 0; i < members.Count; i++)
            {
                var member = members[i];
                // Only fields whose names start with "$iDesc" are treated as interface descriptor
                // fields; all others are skipped.
                var memberInterface = member.Name.StartsWith("$iDesc") ? member.AsInterfaceDescriptor() : null;
                if (memberInterface != null)
                {
                    if (memberInterface == interfaceDescriptor || memberInterface.IsDerivedFrom(interfaceDescriptor))
                    {
                        // For a derived descriptor the relative index steps forward to the field
                        // of the requested base: a match at index 3 with relative index 2 returns
                        // members[5]. With no relative index, the matched field itself is
                        // returned.
                        var relativeIndex = memberInterface.GetRelativeIndexOfInheritanceLatticeMember(interfaceDescriptor);

                        return relativeIndex.HasValue
                                   ? members[(int)(i + relativeIndex.Value)]
                                   : member;
                    }
                }
            }

            return null;
        }
    }
}
