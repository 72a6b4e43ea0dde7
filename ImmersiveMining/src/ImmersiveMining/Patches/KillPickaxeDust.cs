/*
 * Implements a Harmony postfix on the Quantity getter of BlockBreakingParticleProps, which checks
 * the client player's active hotbar slot through a static client API handle.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using HarmonyLib;
using ImmersiveMining.Config;

namespace ImmersiveMining.Patches
{
    // Zeroes the vanilla block-breaking dust quantity while a mining tool is held,
    // when NoVanillaParticles is enabled.
    [HarmonyPatch(typeof(BlockBreakingParticleProps), nameof(BlockBreakingParticleProps.Quantity), MethodType.Getter)]
    internal static class KillPickaxeDust
    {
        /// <summary>
        /// Must be set from client startup; while it is null the getter's result is left unchanged.
        /// </summary>
        internal static ICoreClientAPI Capi;
        static void Postfix(ref float __result)
        {
            if (!ImmersiveMiningConfig.NoVanillaParticles) return;
            ICoreClientAPI api = Capi;
            if (api == null) return;
            ItemSlot activeSlot = api.World?.Player?.InventoryManager?.ActiveHotbarSlot;
            if (activeSlot == null || activeSlot.Empty) return;
            EnumTool? tool = activeSlot.Itemstack?.Collectible?.Tool;
            // Only pickaxe, axe, shovel and knife zero the quantity; an empty slot or any other
            // tool keeps the vanilla value.
            switch (tool) { case EnumTool.Pickaxe: case EnumTool.Axe: case EnumTool.Shovel: case EnumTool.Knife:
                __result = 0f; break; }
        }
    }
}
