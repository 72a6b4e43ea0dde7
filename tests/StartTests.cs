/*
 * Runs the loaded mod end to end: players join, hold the mouse for whole swings, and hit packets
 * travel between client and server. Each test then reads the game's packet and effect lists. Sent
 * and Shown filter those lists by type, side and name, so every count covers everything recorded
 * since the world was built.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using ImmersiveMining.Config;
using ImmersiveMining.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

namespace Tests
{
    /// <summary>The mod started on the stand-in, through joins, swings and hit packets.</summary>
    public class StartTests
    {
        static List<T> Sent<T>(TestWorld w) => w.Game.Packets.Select(p => p.Packet).OfType<T>().ToList();
        static List<Effect> Shown(TestWorld w, EnumAppSide side, string what) => w.Game.Effects.Where(e => e.Side == side && e.What == what).ToList();

        static void TickUntilImpact(TestWorld w)
        {
            // Ticks until one more hit packet appears; if no impact ever comes, the loop never
            // ends.
            int before = Sent<DurabilityHitPacket>(w).Count;
            while (Sent<DurabilityHitPacket>(w).Count == before) w.Game.Tick();
        }

        [Fact]
        public void JoinSyncsTheSnapshotAndLeavingTearsTheToolsDown()
        {
            // Pickaxe.json sets ShakeFrame to 9 before start. The join is asserted to send one
            // hello and two sync packets, both carrying 9.
            using var w = new TestWorld(false, ("Pickaxe.json", "{\"ShakeFrame\": 9}"));
            w.Join(TestWorld.Pickaxe);
            Assert.Single(Sent<ConfigHello>(w));
            Assert.Equal(new[] { 9f, 9f }, Sent<ConfigSyncPacket>(w).Select(p => p.ShakeFrame));

            var channel = (IServerNetworkChannel)w.Game.Server.Network.Channels["immersivemining:cfgsync"];
            // A server sync packet overwrites the client's static PickaxeConfig and KnifeConfig
            // once the next tick delivers it.
            channel.SendPacket(new ConfigSyncPacket { ShakeFrame = 3, PickaxeDamageMultiplier = 5, KnifeShakeFrames = new float[] { 1, 2, 3 } }, w.Game.ServerPlayer);
            w.Game.Tick();
            Assert.Equal((3f, 5), (PickaxeConfig.ShakeFrame, PickaxeConfig.PickaxeDamageMultiplier));
            Assert.Equal(new float[] { 1, 2, 3 }, KnifeConfig.ShakeFrames);

            // After leaving, a swing must show no camera shake.
            w.Game.LeaveWorld();
            w.Swing();
            Assert.Empty(Shown(w, EnumAppSide.Client, "camera shake"));
        }

        [Fact]
        public void PickaxeSwingFiresOneImpactPerSwing()
        {
            using var w = new TestWorld();
            w.Join(TestWorld.Pickaxe);
            w.Swing(2);
            // Two swings give two impacts. Each has a 0.25 shake and the stone's rock-hit as sound
            // override. There are 24 colliding particles in all, and the stone's resistance has
            // dropped below 6.
            Assert.Equal(new object[] { 0.25f, 0.25f }, Shown(w, EnumAppSide.Client, "camera shake").Select(e => e.Data));
            Assert.Equal(new[] { "sounds/block/rock-hit", "sounds/block/rock-hit" }, Sent<DurabilityHitPacket>(w).Select(p => p.SoundOverride));
            Assert.Equal(24, Shown(w, EnumAppSide.Client, "particles").Count(e => ((SimpleParticleProperties)e.Data).WithTerrainCollision));
            Assert.True(w.Resistance < 6);
        }

        [Fact]
        public void AxeSwingFiresOneImpactWithTheToolsDefaultSound()
        {
            using var w = new TestWorld();
            w.Join(TestWorld.Axe, w.GrownLog);
            w.Swing();
            Assert.Equal(0.35f, Assert.Single(Shown(w, EnumAppSide.Client, "camera shake")).Data);
            Assert.Equal(EnumTool.Axe, Assert.Single(Sent<DurabilityHitPacket>(w)).Tool);
            // The grown log has no hit sound, so the server plays the axe's default woodhit.
            Assert.Equal("game:sounds/block/woodhit", Assert.Single(Shown(w, EnumAppSide.Server, "sound")).Data.ToString());
        }

        [Fact]
        public void ShovelDigsLooseSurfacesWithItsOwnSoundAndMutesTheBlockUntilTheNextTick()
        {
            using var w = new TestWorld();
            w.Join(TestWorld.Shovel, w.Soil);
            w.Game.MouseDown();
            TickUntilImpact(w);
            Assert.StartsWith("immersivemining:sounds/shovel/shoveldirt", Sent<DurabilityHitPacket>(w).Single().SoundOverride);
            // Right after the impact the soil's hit sound is null, so the block's own hit sound is
            // muted. One tick later dirt is back, with nothing logged.
            Assert.Null(w.Soil.Sounds.Hit);
            w.Game.Tick();
            Assert.Equal("game:sounds/block/dirt", w.Soil.Sounds.Hit.ToString());
            Assert.Empty(w.Game.Log);
        }

        [Fact]
        public void KnifeHitsOncePerFrameAndOnlyTheFirstWears()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Knife);
            w.Swing();
            Assert.Equal(3, Shown(w, EnumAppSide.Client, "camera shake").Count);
            Assert.Equal(3, Sent<DurabilityHitPacket>(w).Count);
            // One 40-frame swing gives three knife hits, but durability drops by only one.
            Assert.Equal(99, player.InventoryManager.ActiveHotbarSlot.Itemstack.Durability);

            // A long tick crossing two frames hits twice before the block's sounds come back.
            w.Game.MouseDown();
            w.Game.Tick();
            // The 0.9 s tick spans two knife frames, so these ticks add two packets, for five in
            // all.
            w.Game.Tick(0.9f);
            w.Game.Tick();
            Assert.Equal(5, Sent<DurabilityHitPacket>(w).Count);
            Assert.Equal("game:sounds/block/rock-hit", w.Stone.Sounds.Hit?.ToString());
        }

        [Fact]
        public void SlotChangeDropsTheImpactOfTheSwingUnderway()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            player.InventoryManager.Hotbar[1].Itemstack = new ItemStack(TestWorld.Pickaxe);
            w.Game.MouseDown();
            TickUntilImpact(w);
            // Switching slots after the impact fires keeps it from damaging: a second later
            // resistance is still 6, and only the next full swing wears it down.
            w.Game.SetActiveSlot(1);
            w.Game.Run(30 / 30f);
            Assert.Equal(6f, w.Resistance);
            w.Game.Run(40 / 30f);
            Assert.True(w.Resistance < 6);
        }

        [Fact]
        public void HitPacketWearsTheMatchingToolAtMostEvery200msAndDrainsStamina()
        {
            using var w = new TestWorld(vigor: true);
            var player = w.Join(TestWorld.Pickaxe);
            player.CurrentBlockSelection = null;
            player.Entity.Controls.LeftMouseDown = true;
            var channel = (IClientNetworkChannel)w.Game.Client.Network.Channels["immersivemining:durhit"];
            // Packets arrive 0.15 s apart with no block selected. The second pickaxe hit falls
            // within 200 ms of the first, and the axe does not match the held pickaxe, so
            // durability drops by one only. Stamina still drains 25 per pickaxe packet and 15 for
            // the axe, from 100 to 35.
            foreach (var tool in new[] { EnumTool.Pickaxe, EnumTool.Pickaxe, EnumTool.Axe })
            {
                channel.SendPacket(new DurabilityHitPacket { Tool = tool });
                w.Game.Run(0.15f);
            }
            Assert.Equal(99, player.InventoryManager.ActiveHotbarSlot.Itemstack.Durability);
            var vigor = (Vigor.VigorModSystem)w.Game.Server.ModLoader.GetModSystem("Vigor.VigorModSystem");
            Assert.Equal(100 - 25 - 25 - 15, vigor.ServerAPI.GetCurrentStamina(player.Entity));
        }

        [Fact]
        public void HitSoundIsTheClientsElseTheBlocksElseTheToolsWhereTheHitWasWithinReach()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            w.Game.Tick();
            var channel = (IClientNetworkChannel)w.Game.Client.Network.Channels["immersivemining:durhit"];
            // Each packet is ticked through before the next. Block (0, 1, 2) with hit 0.5, 0.5
            // plays at 0.5, 1.5, 2.
            void Hit(EnumTool tool, int z, string sound = null) { channel.SendPacket(new DurabilityHitPacket { Tool = tool, HasImpact = true, BlockY = 1, BlockZ = z, HitX = 0.5f, HitY = 0.5f, SoundOverride = sound }); w.Game.Tick(); }
            Hit(EnumTool.Pickaxe, 2, "sounds/custom");
            Hit(EnumTool.Pickaxe, 2);
            // Z of 50 is out of reach, yet the sound plays at the selected block with its
            // rock-hit. With no selection, the axe's woodhit plays at 0, 0, 0.
            Hit(EnumTool.Pickaxe, 50);
            player.CurrentBlockSelection = null;
            Hit(EnumTool.Axe, 50);
            Assert.Equal(new[] { "game:sounds/custom at 0.5, 1.5, 2", "game:sounds/block/rock-hit at 0.5, 1.5, 2", "game:sounds/block/rock-hit at 0.5, 1.5, 2", "game:sounds/block/woodhit at 0, 0, 0" },
                Shown(w, EnumAppSide.Server, "sound").Select(e => e.ToString().Substring("Server sound: ".Length)));
        }

        [Fact]
        public void DisposeRemovesEveryPatch()
        {
            var w = new TestWorld();
            Assert.True(Harmony.HasAnyPatches("com.lansatia.immersivemining"));
            w.Dispose();
            Assert.False(Harmony.HasAnyPatches("com.lansatia.immersivemining"));
            // Besides the patch id being gone, Block.OnGettingBroken must have no prefixes left at
            // all.
            Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(Block), "OnGettingBroken")) is not { Prefixes.Count: > 0 });
        }
    }
}
