using System;
using System.Linq;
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
            var before = harmony.GetPatchedMethods().ToList();
            try
            {
                foreach (var patchClass in patchClasses)
                    harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch
            {
                foreach (var original in harmony.GetPatchedMethods().Except(before).ToList())
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
                throw;
            }
        }
    }
}
