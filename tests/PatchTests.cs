/*
 * Runs the mining mod's patches inside the test host. TestWorld joins a player holding a tool and
 * aimed at a target block, Swing lands impacts, and Resistance reads what is left of the target's
 * starting 6. The damage tests compare that against Dt times the tool's multiplier for each
 * impact. Click blockers for two-handed tools and Vigor stamina are checked through MouseDown's
 * result and the error effects it posts. The rest checks sparks, the suppressed vanilla sound and
 * dust, and the regeneration timer, which Run advances.
 */
using System.Linq;
using Host;
using ImmersiveMining.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    /// <summary>The mod's patches and click blockers, through the stand-in's block breaking.</summary>
    public class PatchTests
    {
        /// <summary>
        /// Each armed impact is expected to take Dt times the tool's multiplier off the resistance.
        /// With the pickaxe's 12 that is 0.396, so one impact leaves 6 - 0.396 = 5.604.
        /// </summary>
        const float Dt = 0.033f;

        /// <summary>Stands a block's length in front of the target, inside the distance with no weakening.</summary>
        static Player JoinNear(TestWorld w, CollectibleObject tool, Block block = null)
        {
            var player = w.Join(tool, block);
            (player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z) = (0.5, 1, 1);
            return player;
        }

        /// <summary>
        /// Matching is by prefix on the effect's text, so a code can be followed by its message to
        /// tell the stamina errors apart.
        /// </summary>
        static int Errors(TestWorld w, string code) => w.Game.Effects.Count(e => e.What == "ingame error" && ((string)e.Data).StartsWith(code));

        [Fact]
        public void ArmedImpactLowersResistanceOnceByTheScaledDt()
        {
            using var w = new TestWorld();
            var player = JoinNear(w, TestWorld.Pickaxe);
            w.Swing();
            Assert.Equal(6 - Dt * 12, w.Resistance, 4);

            // For the second impact, the light at this position is set to 0, the player is moving,
            // and the hit point is near a corner of the face. Each of these should shrink the drop
            // compared with the first impact.
            w.Game.BlockAccessor.Light[new BlockPos(0, 1, 1)] = 0;
            player.Entity.Pos.Motion.X = 0.1;
            player.CurrentBlockSelection.HitPosition = new Vec3d(0.9, 0.9, 0);
            w.Swing();
            // The edge factor works out to 1 - 0.3 * 0.2125 / 0.3125 = 0.796. The drop is then
            // 0.396 * 0.5 * 0.6 * 0.796 ≈ 0.0946, leaving about 5.509 after both impacts.
            float edge = 1 - 0.3f * (0.4f - 0.1875f) / 0.3125f;
            Assert.Equal(6 - Dt * 12 - Dt * 12 * 0.5f * 0.6f * edge, w.Resistance, 4);
        }

        [Fact]
        public void GrownLogsTakeTheAxeTreeMultiplier()
        {
            using var w = new TestWorld();
            JoinNear(w, TestWorld.Axe, w.GrownLog);
            w.Swing();
            // On a grown log the axe uses its tree multiplier of 20, so one impact leaves 6 - 0.66
            // = 5.34.
            Assert.Equal(6 - Dt * 20, w.Resistance, 4);
        }

        [Fact]
        public void DisabledToolsAndOtherItemsStayVanilla()
        {
            using var w = new TestWorld(false, ("ImmersiveMining.json", "{\"EnablePickaxe\": false}"));
            var player = JoinNear(w, TestWorld.Pickaxe);
            w.Swing();
            // With the pickaxe turned off, the drop follows the host's own damage counter for the
            // target rather than a mod multiplier. The counter is read back instead of a fixed
            // value, and only 3 places are compared.
            Assert.Equal(6 - Dt * w.Game.MouseInteractions.Damaged[w.Target].Counter, w.Resistance, 3);

            player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(TestWorld.Tool(EnumTool.Sword, null));
            // Clearing the damage record restarts the target at 6, so the sword's check sees only
            // its own impact.
            w.Game.MouseInteractions.Damaged.Clear();
            w.Swing();
            Assert.Equal(6 - Dt * w.Game.MouseInteractions.Damaged[w.Target].Counter, w.Resistance, 3);
        }

        [Fact]
        public void BothHandsToolWithAnOffhandItemIsBlockedWithARateLimitedError()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            player.Entity.LeftHandItemSlot.Itemstack = new ItemStack(new CollectibleObject { Code = new AssetLocation("torch") });
            // The second blocked click posts no new error, because the error is rate-limited. Only
            // after 1.6 s of run time does another blocked click post the second one.
            Assert.False(w.Game.MouseDown());
            Assert.False(w.Game.MouseDown());
            Assert.False(player.Entity.Controls.LeftMouseDown);
            Assert.Equal(1, Errors(w, "bothhands-required"));
            w.Game.Run(1.6f);
            w.Game.MouseDown();
            Assert.Equal(2, Errors(w, "bothhands-required"));

            // An open inventory dialog with real bounds lets the click through even with the torch
            // still in the off hand.
            w.Game.Client.Gui.OpenedGuis.Add(new GuiDialog { Composers = { ["inventory"] = new GuiComposer { Bounds = { Width = 100, Height = 100 } } } });
            Assert.True(w.Game.MouseDown());
            // The knife is not blocked by the off-hand rule, so with the dialog closed the click
            // passes again.
            player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(TestWorld.Knife);
            w.Game.Client.Gui.OpenedGuis.Clear();
            Assert.True(w.Game.MouseDown());
        }

        [Fact]
        public void ShortOfStaminaBlocksClicksAndCancelsHeldSwings()
        {
            using var w = new TestWorld(vigor: true);
            var player = w.Join(TestWorld.Pickaxe);
            var vigor = (Vigor.VigorModSystem)w.Game.Client.ModLoader.GetModSystem("Vigor.VigorModSystem");
            // Taking 80 stamina is enough for the default blocker to refuse the click with the
            // "Not enough stamina." message.
            vigor.ClientAPI.ConsumeStamina(player.Entity, 80, false);
            Assert.False(w.Game.MouseDown());
            Assert.Equal(1, Errors(w, "not-enough-stamina: Not enough stamina."));

            // A left button already held is also cancelled on the next tick, not just new presses.
            player.Entity.Controls.LeftMouseDown = true;
            w.Game.Tick();
            Assert.False(player.Entity.Controls.LeftMouseDown);
        }

        [Fact]
        public void ExhaustedOnlyBlockerLetsLowStaminaThroughButNotExhaustion()
        {
            using var w = new TestWorld(true, ("ImmersiveMining.json", "{\"ExhaustedOnlyBlocker\": true}"));
            var player = w.Join(TestWorld.Pickaxe);
            var vigor = (Vigor.VigorModSystem)w.Game.Client.ModLoader.GetModSystem("Vigor.VigorModSystem");
            // With ExhaustedOnlyBlocker on, the same 80 lets the click through; only after 20 more
            // is it refused, with the exhausted message instead.
            vigor.ClientAPI.ConsumeStamina(player.Entity, 80, false);
            Assert.True(w.Game.MouseDown());
            vigor.ClientAPI.ConsumeStamina(player.Entity, 20, false);
            Assert.False(w.Game.MouseDown());
            Assert.Equal(1, Errors(w, "not-enough-stamina: You are exhausted."));
        }

        [Fact]
        public void WithoutVigorNothingIsBlocked()
        {
            // No Vigor mod is loaded here, so the stamina blocker has nothing to read and never
            // refuses.
            using var w = new TestWorld();
            w.Join(TestWorld.Knife);
            Assert.True(w.Game.MouseDown());
        }

        [Fact]
        public void PickaxeOnStoneSparksOncePerImpactAndSkipsTheVanillaHitSound()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            // Particles with vertex flags 200 are counted as the sparks: two impacts give exactly
            // two, and no client sound is played.
            w.Swing(2);
            Assert.Equal(2, w.Game.Effects.Count(e => e.Data is SimpleParticleProperties { VertexFlags: 200 }));
            Assert.DoesNotContain(w.Game.Effects, e => e.Side == EnumAppSide.Client && e.What == "sound");

            w.Game.Effects.Clear();
            // Soil under the pickaxe gives no sparks. A sword, which the mod does not handle,
            // brings the vanilla client sound back.
            w.Game.BlockAccessor.SetBlock(w.Soil.Id, w.Target);
            w.Swing();
            Assert.DoesNotContain(w.Game.Effects, e => e.Data is SimpleParticleProperties { VertexFlags: 200 });
            player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(TestWorld.Tool(EnumTool.Sword, null));
            w.Swing();
            Assert.Contains(w.Game.Effects, e => e.Side == EnumAppSide.Client && e.What == "sound");
        }

        [Fact]
        public void VanillaDustReadsZeroWhileAModToolIsHeld()
        {
            using (var w = new TestWorld())
            {
                var player = w.Join(TestWorld.Shovel);
                // The vanilla dust quantity reads 0 while the shovel is held and returns to 8 with
                // an empty hand.
                Assert.Equal(0, w.Game.MouseInteractions.Dust.Quantity);
                player.InventoryManager.ActiveHotbarSlot.Itemstack = null;
                Assert.Equal(8, w.Game.MouseInteractions.Dust.Quantity);
            }
            using (var w = new TestWorld(false, ("ImmersiveMining.json", "{\"NoVanillaParticles\": false}")))
            {
                w.Join(TestWorld.Shovel);
                // With NoVanillaParticles off, the dust stays at 8 even with a mod tool in hand.
                Assert.Equal(8, w.Game.MouseInteractions.Dust.Quantity);
            }
        }

        [Fact]
        public void RegenerationRunsTheOnceASecondTickOnlyEveryIntervalCalls()
        {
            foreach (var (config, healedBy) in new[] { ("{\"BlockRegenerationInterval\": 3}", 3.5f), ("{\"BlockRegeneration\": false}", 2.5f) })
            {
                using var w = new TestWorld(false, ("ImmersiveMining.json", config));
                w.Join(TestWorld.Pickaxe);
                w.Swing();
                // Each case runs to 2 s before its expected healing time, then one more second.
                // With interval 3 the first Run is 3.5 - 1 - 41/30 ≈ 1.133 s, and the damage must
                // still be there. The next second must clear it. With regeneration off, both steps
                // come 1 s earlier, at ≈ 0.133 s and 1.133 s. The config text is passed as the
                // message so a failure shows which case broke.
                w.Game.Run(healedBy - 1 - 41 / 30f);
                Assert.True(w.Game.MouseInteractions.Damaged.ContainsKey(w.Target), config);
                w.Game.Run(1f);
                Assert.False(w.Game.MouseInteractions.Damaged.ContainsKey(w.Target), config);
            }
        }
    }
}
