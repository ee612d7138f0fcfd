using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MycopunkShared
{
    internal static class ModSetup
    {
        /// <summary>
        /// Applies each class's patches. When one fails, the patches already applied are removed before the
        /// failure is rethrown, so the game is left as it was.
        /// </summary>
        public static void PatchTogether(Harmony harmony, params Type[] patchClasses)
        {
            var patched = new List<MethodInfo>();
            try
            {
                foreach (var patchClass in patchClasses)
                    patched.AddRange(harmony.CreateClassProcessor(patchClass).Patch());
            }
            catch
            {
                foreach (var original in patched)
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
                throw;
            }
        }
    }
}
