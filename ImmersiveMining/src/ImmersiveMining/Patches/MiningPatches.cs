/*
 * Holds three Harmony patches on the mining flow. One is a server-side postfix on
 * Block.OnBlockBroken. One is a client-side prefix on Block.OnGettingBroken that rescales each
 * hit's time step using the damage multipliers and the weakening factors. One throttles the
 * client's per-second mouse interaction tick, located by reflection. The prefix returns false to
 * skip the vanilla method and hands back the unchanged resistance, so that hit makes no progress.
 */
using System.Reflection;
using HarmonyLib;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ImmersiveMining.Patches
{
    [HarmonyPatch(typeof(Block), "OnBlockBroken")]
    internal static class Block_OnBlockBroken_Patch
    {
        private static void Postfix(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier)
        {
            if (world.Side != EnumAppSide.Server || byPlayer == null) return;
        }
    }

    /// <summary>
    /// Client-side per-hit scaling of mining progress: the tool's damage multiplier divided by the
    /// distance weakening, then the dark, movement and angle weakening multipliers. The hit is
    /// truncated when no progress is left or the damage gate rejects it.
    /// </summary>
    [HarmonyPatch(typeof(Block), nameof(Block.OnGettingBroken))]
    internal static class Block_OnGettingBroken_Patch
    {
        static bool Prefix(Block __instance, IPlayer player, BlockSelection blockSel, ItemSlot itemslot, ref float remainingResistance, ref float dt, int counter, ref float __result, out float __state)
        {
            // The out parameter must be assigned on every path, so the incoming resistance is
            // stored before any early return.
            __state = remainingResistance;
            if (player == null || player.Entity?.Api?.Side != EnumAppSide.Client) return true;
            if (player.Entity?.Api == null) return true;
            // With no selected block the original is skipped and the resistance is returned
            // unchanged.
            if (blockSel == null) { __result = remainingResistance; return false; }
            if (!ImmersiveMiningConfig.PerHitDamage) return true;
            // Uses the held stack's tool, or falls back to the inventory manager's active tool
            // when the slot has no item.
            EnumTool? tool = itemslot?.Itemstack?.Collectible?.Tool ?? player.InventoryManager?.ActiveTool;
            if (tool == EnumTool.Pickaxe && !ImmersiveMiningConfig.EnablePickaxe) return true;
            if (tool == EnumTool.Axe && !ImmersiveMiningConfig.EnableAxe) return true;
            if (tool == EnumTool.Shovel && !ImmersiveMiningConfig.EnableShovel) return true;
            if (tool == EnumTool.Knife && !ImmersiveMiningConfig.EnableKnife) return true;
            // A null tool or any other tool type goes to vanilla with no scaling.
            if (tool != EnumTool.Pickaxe && tool != EnumTool.Axe && tool != EnumTool.Shovel && tool != EnumTool.Knife) return true;
            // Stores the current elapsed milliseconds in the API object cache under
            // "totalMsBlockBreaking" on each hit this patch handles.
            player.Entity.Api.ObjectCache["totalMsBlockBreaking"] = player.Entity.Api.World.ElapsedMilliseconds;

            switch (tool)
            {
                // The integer multiplier divided by the float divisor gives float division; for
                // example, dt 0.05 with multiplier 4 and divisor 2 becomes 0.1.
                case EnumTool.Pickaxe: dt = dt * (DamageGate.PickaxeDamageMultiplier / DistanceWeakening.Divisor(EnumTool.Pickaxe, player, blockSel)); break;
                case EnumTool.Axe:
                    // Blocks whose code path starts with "log-grown-" use the tree multiplier;
                    // other axe targets use the general axe multiplier.
                    int axeMul = __instance.Code.Path.StartsWith("log-grown-") ? DamageGate.AxeTreeDamageMultiplier : DamageGate.AxeDamageMultiplier;
                    dt = dt * (axeMul / DistanceWeakening.Divisor(EnumTool.Axe, player, blockSel)); break;
                case EnumTool.Shovel: dt = dt * (DamageGate.ShovelDamageMultiplier / DistanceWeakening.Divisor(EnumTool.Shovel, player, blockSel)); break;
                case EnumTool.Knife: dt = dt * (DamageGate.KnifeDamageMultiplier / DistanceWeakening.Divisor(EnumTool.Knife, player, blockSel)); break;
            }

            // tool.Value is non-null here because null was routed to vanilla above. For example,
            // dark 0.7 times angle 0.66 leaves 0.462 of the scaled dt, before the movement factor.
            dt = dt * DarkWeakening.Multiplier(tool.Value, player);
            dt = dt * MovementWeakening.Multiplier(tool.Value, player);
            dt = dt * AngleWeakening.Multiplier(tool.Value, player, blockSel);
            // A zero multiplier, such as 100 percent dark weakening, or a zero damage multiplier
            // lands here with no progress.
            if (dt <= 0)
            {
                __result = remainingResistance;
                return false;
            }
            // The damage gate is only consulted once dt is positive, so hits with no progress
            // never reach it.
            if (!DamageGate.ConsumeIfValid(player.Entity.EntityId))
            {
                // Damage gate rejected this hit — truncate.
                __result = remainingResistance;
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// When block regeneration is enabled, lets the client's once-per-second mouse interaction
    /// tick run only every BlockRegenerationInterval calls.
    /// </summary>
    [HarmonyPatch]
    internal static class BlockRegeneration_Patch
    {
        /// <summary>
        /// A static counter shared by every call; ResetCounter sets it back to 0.
        /// </summary>
        private static int _tickCounter = 0;

        static bool Prepare()
        {
            // When this client type cannot be found, Prepare returns false and Harmony skips this
            // patch entirely.
            return AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemMouseInWorldInteractions") != null;
        }

        static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemMouseInWorldInteractions");
            return t == null ? null : AccessTools.Method(t, "OnEverySecond", new[] { typeof(float) });
        }

        public static void ResetCounter() => _tickCounter = 0;

        static bool Prefix(object __instance, float dt)
        {
            if (!ImmersiveMiningConfig.BlockRegeneration) return true;
            _tickCounter++;
            int interval = ImmersiveMiningConfig.BlockRegenerationInterval;
            // An interval below 1 is treated as 1, so every tick runs.
            if (interval < 1) interval = 1;
            // With interval 3, the first two calls return false and skip the original; the third
            // runs it and resets the counter.
            if (_tickCounter < interval) return false;
            _tickCounter = 0;
            return true;
        }
    }
}
