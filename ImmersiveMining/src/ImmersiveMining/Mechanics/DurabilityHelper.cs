/*
 * Charges tool durability for each swing. On the client, Apply only sends a packet through
 * ClientChannel, and only while the left mouse button is held and the tool's DurabilityPerHit is
 * positive. On the server, Apply checks the held item and damages it, at most once per 200 ms per
 * player. SendImpact sends a larger packet that also carries the target block, the hit point and
 * an optional sound.
 */
using System.Collections.Generic;
using ImmersiveMining.Config;
using ImmersiveMining.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ImmersiveMining.Mechanics
{
    internal static class DurabilityHelper
    {
        /// <summary>
        /// Assigned elsewhere. While it is null or disconnected, Apply does nothing on the client.
        /// </summary>
        internal static IClientNetworkChannel ClientChannel;
        /// <summary>
        /// Holds the server-side time of each player's last charged hit, keyed by player UID. One
        /// entry covers all tool types.
        /// </summary>
        private static readonly Dictionary<string, long> lastHit = new();
        
        public static void Apply(EnumTool tool, IPlayer player)
        {
            if (player?.Entity == null) return;

            if (player.Entity.World.Side == EnumAppSide.Client)
            {
                int cfgCheck = tool switch
                {
                    EnumTool.Pickaxe => PickaxeConfig.DurabilityPerHit,
                    EnumTool.Axe     => AxeConfig.DurabilityPerHit,
                    EnumTool.Shovel  => ShovelConfig.DurabilityPerHit,
                    EnumTool.Knife   => KnifeConfig.DurabilityPerHit,
                    _ => 0
                };
                if (cfgCheck <= 0 || ClientChannel?.Connected != true) return;
                if (!player.Entity.Controls.LeftMouseDown) return;

                ClientChannel.SendPacket(new DurabilityHitPacket { Tool = tool });
                return;
            }

            var world = player.Entity.World;
            if (world.Side != EnumAppSide.Server) return;
            if (!player.Entity.Controls.LeftMouseDown) return;

            long now = world.ElapsedMilliseconds;
            string uid = player.PlayerUID;
            // For example, calls at 0, 150 and 250 ms charge at 0 and 250 ms. The call at 150 ms
            // returns without updating the stored time.
            if (lastHit.TryGetValue(uid, out long last) && now - last < 200) return;
            lastHit[uid] = now;

            var slot = player.InventoryManager?.ActiveHotbarSlot;
            if (slot == null || slot.Empty) return;
            if (slot.Itemstack?.Collectible == null) return;
            // Durability is only charged when the active hotbar item is the tool type the caller
            // named.
            if (slot.Itemstack.Collectible.Tool != tool) return;

            int cfg = tool switch
            {
                EnumTool.Pickaxe => PickaxeConfig.DurabilityPerHit,
                EnumTool.Axe     => AxeConfig.DurabilityPerHit,
                EnumTool.Shovel  => ShovelConfig.DurabilityPerHit,
                EnumTool.Knife   => KnifeConfig.DurabilityPerHit,
                _ => 0
            };
            if (cfg <= 0) return;

            slot.Itemstack.Collectible.DamageItem(world, player.Entity, slot, cfg);
        }

        public static void SendImpact(EnumTool tool, BlockSelection sel, string soundOverride)
        {
            // Unlike Apply, this does not check Connected or the tool's DurabilityPerHit value.
            if (ClientChannel == null || sel == null) return;

            var pkt = new DurabilityHitPacket
            {
                Tool = tool,
                HasImpact = true,
                BlockX = sel.Position.X,
                BlockY = sel.Position.Y,
                BlockZ = sel.Position.Z,
                HitX = (float)sel.HitPosition.X,
                HitY = (float)sel.HitPosition.Y,
                HitZ = (float)sel.HitPosition.Z,
                SoundOverride = soundOverride
            };

            ClientChannel.SendPacket(pkt);
        }
    }
}
