/*
 * Applies every Harmony patch in this assembly under one ID, and a static flag makes repeat calls
 * do nothing.
 */
using HarmonyLib;

namespace ImmersiveMining
{
    internal static class Bootstrap
    {
        private static bool patched;

        internal static void EnsurePatched()
        {
            if (patched) return;
            new Harmony("immersivemining.patches").PatchAll();
            patched = true;
        }
    }
}
