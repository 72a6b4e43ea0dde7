/*
 * Cancels left clicks with a pickaxe, axe or shovel while the off hand holds something, but only
 * when that tool's RequireBothHands setting is on. When a click is blocked it shows a rate-limited
 * error. Clicks aimed at an open dialog or the hotbar are left alone. Dispose unhooks the mouse
 * handler.
 */
using System;
using System.Collections.Generic;
using ImmersiveMining.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ImmersiveMining.Mechanics
{
    public sealed class TwoHandMouseBlocker : IDisposable
    {
        private const long WarnCooldownMs = 1500;
        private readonly ICoreClientAPI capi;

        private readonly Dictionary<string, long> lastWarn = new();

        public TwoHandMouseBlocker(ICoreClientAPI capi)
        {
            this.capi = capi;
            capi.Event.MouseDown += OnMouseDown;
        }

        private void OnMouseDown(MouseEvent e)
        {
            // A click that another handler has already marked as handled is left untouched.
            if (e.Handled) return;

            if (capi.Gui?.OpenedGuis != null)
            {
                int mx = capi.Input.MouseX;
                int my = capi.Input.MouseY;

                for (int i = 0; i < capi.Gui.OpenedGuis.Count; i++)
                {
                    var gd = capi.Gui.OpenedGuis[i];
                    if (gd == null) continue;
                    if (!gd.IsOpened()) continue;
                    // A HUD counts as the hotbar when its debug name contains Hotbar or Toolbar,
                    // in any letter case.
                    bool hotbar =
                        gd.DialogType == EnumDialogType.HUD && ((gd.DebugName?.IndexOf("Hotbar", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                                                gd.DebugName?.IndexOf("Toolbar", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (gd.DialogType != EnumDialogType.Dialog && !hotbar) continue;
                    
                    // The click belongs to the GUI and passes through unblocked when a dialog
                    // captures raw mouse input or the cursor is inside one of its composer bounds.
                    if (gd.CaptureRawMouse()) return;
                    
                    foreach (GuiComposer c in gd.Composers.Values)
                    {
                        if (c == null) continue;
                        if (c.Bounds.PointInside(mx, my))
                        {
                            return;
                        }
                    }
                }
            }
            if (e.Button != EnumMouseButton.Left) return;
            var plr = capi.World.Player;
            if (plr?.Entity == null) return;

            var offHand = plr.Entity.LeftHandItemSlot;
            if (offHand == null || offHand.Empty) return;

            // An item with no tool type maps to Knife, and knives never require both hands.
            var tool = plr.InventoryManager.ActiveTool ?? EnumTool.Knife;

            bool mustBlock = tool switch
            {
                EnumTool.Pickaxe => PickaxeConfig.RequireBothHands,
                EnumTool.Axe     => AxeConfig.RequireBothHands,
                EnumTool.Shovel  => ShovelConfig.RequireBothHands,
                _ => false
            };

            if (!mustBlock) return;

            e.Handled = true;

            long now = capi.World.ElapsedMilliseconds;
            string uid = plr.PlayerUID;
            // With the 1500 ms cooldown, blocked clicks every 500 ms starting at 0 show the
            // message at 0 and 2000 ms, because a gap of exactly 1500 ms is not enough. Each of
            // these clicks is still blocked.
            if (!lastWarn.TryGetValue(uid, out long last) || now - last > WarnCooldownMs)
            {
                lastWarn[uid] = now;
                capi.TriggerIngameError(
                    plr.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible,
                    "bothhands-required",
                    "You can only use this tool with both hands!"
                );
            }
        }

        public void Dispose()
        {
            capi.Event.MouseDown -= OnMouseDown;
        }
    }
}
