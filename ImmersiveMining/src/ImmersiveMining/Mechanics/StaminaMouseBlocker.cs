/*
 * Blocks client-side tool swings when the player lacks stamina, using the optional vigor mod
 * through reflection. Two paths run the same check. The MouseDown handler marks a new left click
 * as handled. A 10 ms tick listener cancels a swing already in progress while the button is held.
 * If ExhaustedOnlyBlocker is set, both paths block only when the player is exhausted. Otherwise
 * they also block when current stamina is below the tool's StaminaPerHit. Warnings are
 * rate-limited per player, and Dispose removes both hooks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ImmersiveMining.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ImmersiveMining.Mechanics
{
    public sealed class StaminaMouseBlocker : IDisposable
    {
        private const long WarnCooldownMs = 1200;
        private readonly ICoreClientAPI capi;

        /// <summary>
        /// These hold the reflected vigor API object and its two methods, filled in once by
        /// EnsureVigorApi. resolved records that the lookup has been attempted, and warned limits
        /// the reflection error log to a single message.
        /// </summary>
        private object vigorApi;
        private MethodInfo miGetCurrent;
        private MethodInfo miIsExhausted;
        private bool resolved;
        private bool warned;

        private readonly Dictionary<string, long> lastWarn = new();

        /// <summary>
        /// A value of -1 means no tick listener is registered.
        /// </summary>
        private long tickListenerId = -1;

        public StaminaMouseBlocker(ICoreClientAPI capi)
        {
            this.capi = capi;
            capi.Event.MouseDown += OnMouseDown;

            tickListenerId = capi.Event.RegisterGameTickListener(OnClientTick, 10);
        }

        private void OnMouseDown(MouseEvent e)
        {
            if (e.Button != EnumMouseButton.Left) return;

            var plr = capi.World.Player;
            var ep = plr?.Entity;
            if (ep == null) return;

            var slot = plr.InventoryManager.ActiveHotbarSlot;
            if (slot == null || slot.Empty) return;

            // A held item with no tool type is treated as a knife, so any non-empty slot gets the
            // knife stamina cost.
            var tool = plr.InventoryManager.ActiveTool ?? EnumTool.Knife; 
            bool applies = tool switch
            {
                EnumTool.Pickaxe or EnumTool.Axe or EnumTool.Shovel or EnumTool.Knife => true,
                _ => false
            };
            if (!applies) return;
            
            // If the vigor API cannot be resolved, nothing is blocked.
            if (!EnsureVigorApi()) return;

            bool onlyExhausted = ImmersiveMiningConfig.ExhaustedOnlyBlocker;
            bool exhausted     = IsExhausted(ep);

            if (onlyExhausted)
            {
                if (exhausted)
                {
                    e.Handled = true;
                    Warn(plr, "You are exhausted.");
                }
                return;
            }

            float cost = GetCostForActiveTool(tool);
            if (cost <= 0) return;

            float cur = GetCurrentStamina(ep);
            // A stamina reading of -1 means it could not be read, so only exhaustion blocks the
            // swing. For example, with a cost of 15, a stamina of 10 blocks and a stamina of
            // exactly 15 passes.
            bool notEnough = cur >= 0 && cur < cost;

            if (exhausted || notEnough)
            {
                e.Handled = true;
                Warn(plr, exhausted ? "You are exhausted." : "Not enough stamina.");
            }
        }

        private void OnClientTick(float dt)
        {
            var plr = capi.World.Player;
            var ep  = plr?.Entity;
            if (ep == null)
                return;
            
            // This check only runs during an ongoing swing, so releasing the button stops it.
            if (!ep.Controls.LeftMouseDown)
                return;

            var slot = plr.InventoryManager.ActiveHotbarSlot;
            if (slot == null || slot.Empty)
                return;
            
            var tool = plr.InventoryManager.ActiveTool ?? EnumTool.Knife;
            bool applies = tool switch
            {
                EnumTool.Pickaxe or EnumTool.Axe or EnumTool.Shovel or EnumTool.Knife => true,
                _ => false
            };
            if (!applies) return;
            
            if (!EnsureVigorApi()) return;
            
            bool onlyExhausted = ImmersiveMiningConfig.ExhaustedOnlyBlocker;
            bool exhausted = IsExhausted(ep);

            if (onlyExhausted)
            {
                if (exhausted)
                {
                    CancelCurrentUse(ep);
                    Warn(plr, "You are exhausted.");
                }
                return;
            }
            
            float cost = GetCostForActiveTool(tool);
            if (cost <= 0) return;

            float cur = GetCurrentStamina(ep);
            bool notEnough = cur >= 0 && cur < cost;

            if (exhausted || notEnough)
            {
                CancelCurrentUse(ep);
                Warn(plr, exhausted ? "You are exhausted." : "Not enough stamina.");
            }
        }
        
        /// <summary>
        /// The held button is cleared first so the game stops treating the swing as active. The
        /// hand action is then stopped, along with each listed tool animation that is still
        /// running.
        /// </summary>
        private static void CancelCurrentUse(EntityPlayer ep)
        {
            ep.Controls.LeftMouseDown = false;
            
            ep.TryStopHandAction(true, EnumItemUseCancelReason.ReleasedMouse);
            
            StopToolAnim(ep, "pickaxenew", "pickaxe", "axe", "shovel", "knife", "breakhand", "interactstatic");
        }
        
        private static void StopToolAnim(EntityPlayer ep, params string[] anims)
        {
            var am = ep.AnimManager;
            if (am == null) return;

            foreach (var a in anims)
            {
                if (am.IsAnimationActive(a)) am.StopAnimation(a);
            }
        }
        
        private void Warn(IPlayer plr, string msg)
        {
            long now = capi.World.ElapsedMilliseconds;
            string uid = plr.PlayerUID;

            // With the 1200 ms cooldown, warnings at 0 and 1000 ms show only the first one, and a
            // warning at 1300 ms shows again. A suppressed warning does not reset the timer.
            if (!lastWarn.TryGetValue(uid, out long last) || now - last > WarnCooldownMs)
            {
                lastWarn[uid] = now;
                capi.TriggerIngameError(
                    plr.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible,
                    "not-enough-stamina",
                    msg
                );
            }
        }

        /// <summary>
        /// A negative config value counts as zero, which turns off the stamina check for that tool.
        /// </summary>
        private static float GetCostForActiveTool(EnumTool tool) => tool switch
        {
            EnumTool.Pickaxe => Math.Max(0, PickaxeConfig.StaminaPerHit),
            EnumTool.Axe     => Math.Max(0, AxeConfig.StaminaPerHit),
            EnumTool.Shovel  => Math.Max(0, ShovelConfig.StaminaPerHit),
            EnumTool.Knife   => Math.Max(0, KnifeConfig.StaminaPerHit),
            _ => 0
        };

        private bool EnsureVigorApi()
        {
            // The lookup runs only once. If the first attempt fails, for example because vigor is
            // absent, it is never retried.
            if (resolved) return vigorApi != null && miIsExhausted != null;
            resolved = true;

            try
            {
                if (!capi.ModLoader.IsModEnabled("vigor")) return false;
                var mod = capi.ModLoader.GetModSystem("Vigor.VigorModSystem");
                if (mod == null) return false;

                var t = mod.GetType();
                // Looks for a public ClientAPI property first and falls back to API.
                vigorApi =
                    t.GetProperty("ClientAPI", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod)
                    ?? t.GetProperty("API", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod);

                if (vigorApi == null) return false;

                var vt = vigorApi.GetType();
                miGetCurrent = vt.GetMethod("GetCurrentStamina", new[] { typeof(EntityPlayer) });
                miIsExhausted = vt.GetMethod("IsExhausted", new[] { typeof(EntityPlayer) });

                // GetCurrentStamina is optional. If it is missing, only the exhaustion test is
                // used.
                return miIsExhausted != null;
            }
            catch (Exception ex)
            {
                if (!warned)
                {
                    capi.Logger.Warning("[ImmersiveMining] Vigor client reflection error: " + ex.Message);
                    warned = true;
                }
                return false;
            }
        }

        private float GetCurrentStamina(EntityPlayer ep)
        {
            if (vigorApi == null || miGetCurrent == null) return -1f;
            try
            {
                var val = miGetCurrent.Invoke(vigorApi, new object[] { ep });
                // Any result that is not a float, and any thrown exception, gives -1, which marks
                // the stamina as unknown.
                return val is float f ? f : -1f;
            }
            catch { return -1f; }
        }

        private bool IsExhausted(EntityPlayer ep)
        {
            if (vigorApi == null || miIsExhausted == null) return false;
            try
            {
                var val = miIsExhausted.Invoke(vigorApi, new object[] { ep });
                return val is bool b && b;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            capi.Event.MouseDown -= OnMouseDown;
            if (tickListenerId != -1)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = -1;
            }
        }
    }
}
