/*
 * Reaches Vigor's stamina API through reflection only. Init stores the server API, finds the mod
 * system by name, reads its ServerAPI property or falls back to API, and caches the
 * ConsumeStamina(EntityPlayer, float, bool) method. TryConsume invokes that method only when both
 * the API object and the method were resolved. Failures are reported through Warn, which logs just
 * once.
 */
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ImmersiveMining
{
    /// <summary>
    /// Reflection wrapper around Vigor's server API, so there is no compile-time
    /// dependency on Vigor. When Vigor is installed, stamina is consumed through
    /// ServerAPI.ConsumeStamina(EntityPlayer, float, bool).
    /// </summary>
    internal static class VigorHook
    {
        private static ICoreServerAPI sapi;
        private static object vigorApi;
        private static MethodInfo miConsume;
        private static bool warned;

        public static void Init(ICoreServerAPI api)
        {
            sapi = api;
            // When Vigor is not enabled, vigorApi stays null and TryConsume returns without
            // acting.
            if (!api.ModLoader.IsModEnabled("vigor")) return;

            try
            {
                ModSystem vig = api.ModLoader.GetModSystem("Vigor.VigorModSystem");
                if (vig == null) { Warn("VigorModSystem not found"); return; }

                Type tvig = vig.GetType();
                object serverApi = tvig.GetProperty("ServerAPI")?.GetValue(vig);
                if (serverApi == null)
                {
                    serverApi = tvig.GetProperty("API")?.GetValue(vig);
                }
                vigorApi = serverApi;

                if (vigorApi == null) { Warn("Vigor ServerAPI and API are null"); return; }

                miConsume = vigorApi.GetType().GetMethod("ConsumeStamina",
                    new Type[] { typeof(EntityPlayer), typeof(float), typeof(bool) });

                if (miConsume == null) Warn("ConsumeStamina(EntityPlayer,float,bool) not found");
            }
            catch (Exception e) { Warn("Vigor reflection error: " + e.Message); }
        }

        public static void TryConsume(EntityPlayer player, float amount, bool ignoreFatigue = false)
        {
            // A null player or an unresolved API makes this call do nothing.
            if (player == null || vigorApi == null || miConsume == null) return;
            miConsume.Invoke(vigorApi, new object[] { player, amount, ignoreFatigue });
        }

        private static void Warn(string msg)
        {
            // The static flag lets only the first warning reach the log; later ones are dropped.
            if (warned) return;
            warned = true;
            sapi?.Logger.Warning("[ImmersiveMining] " + msg);
        }
    }
}
