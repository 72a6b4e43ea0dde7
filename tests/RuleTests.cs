/*
 * Checks the per-hit weakenings and the damage gate directly, without swinging. Each weakening
 * test builds its own world with a joined pickaxe player, then calls the static Divisor or
 * Multiplier with a tool kind, that player and a hand-made hit. The gate test drives DamageGate's
 * static state alone.
 */
using ImmersiveMining;
using ImmersiveMining.Mechanics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    /// <summary>The rules the per-hit damage rests on: the weakenings and the damage gate.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Puts the hit on the block at the origin, so HitPosition alone decides where on the block
        /// the hit lands.
        /// </summary>
        static BlockSelection Hit(double x, double y, double z, BlockFacing face) => new() { Position = new BlockPos(0, 0, 0), HitPosition = new Vec3d(x, y, z), Face = face };

        [Fact]
        public void DistanceDivisorGrowsFromOneAtOneAndAHalfBlocksToTheCapAtFive()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            Assert.Equal(1f, DistanceWeakening.Divisor(EnumTool.Pickaxe, player, Hit(1.5, 0, 0, BlockFacing.UP)));
            // 3.25 lies halfway between 1.5 and 5, and 2.5 lies halfway between 1 and 4, so the
            // divisor is asserted to rise in a straight line; at 9 it stays at the cap of 4.
            Assert.Equal(2.5f, DistanceWeakening.Divisor(EnumTool.Pickaxe, player, Hit(3.25, 0, 0, BlockFacing.UP)), 4);
            Assert.Equal(4f, DistanceWeakening.Divisor(EnumTool.Pickaxe, player, Hit(9, 0, 0, BlockFacing.UP)));
            // A sword gets no distance weakening even at nine blocks.
            Assert.Equal(1f, DistanceWeakening.Divisor(EnumTool.Sword, player, Hit(9, 0, 0, BlockFacing.UP)));
        }

        [Fact]
        public void DarknessAndMovementWeakenAllButTheKnife()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            Assert.Equal(1f, DarkWeakening.Multiplier(EnumTool.Pickaxe, player));
            Assert.Equal(1f, MovementWeakening.Multiplier(EnumTool.Pickaxe, player));
            // Light at the origin block drops to zero and the player sinks slightly, so the
            // pickaxe now gets 0.5 for darkness and 0.6 for movement.
            w.Game.BlockAccessor.Light[new BlockPos(0, 0, 0)] = 0;
            player.Entity.Pos.Motion.Y = -0.01;
            Assert.Equal(0.5f, DarkWeakening.Multiplier(EnumTool.Pickaxe, player));
            Assert.Equal(0.6f, MovementWeakening.Multiplier(EnumTool.Pickaxe, player), 4);
            Assert.Equal(1f, DarkWeakening.Multiplier(EnumTool.Knife, player));
            Assert.Equal(1f, MovementWeakening.Multiplier(EnumTool.Knife, player));
        }

        [Fact]
        public void EdgeWeakeningUsesTheTwoAxesInTheHitFace()
        {
            using var w = new TestWorld();
            var player = w.Join(TestWorld.Pickaxe);
            Assert.Equal(1f, AngleWeakening.Multiplier(EnumTool.Pickaxe, player, Hit(0.5, 1, 0.6, BlockFacing.UP)));
            // On an UP face only X and Z lie in the face, so Y of 0.5 is ignored and Z at 1 is an
            // edge, giving 0.7.
            Assert.Equal(0.7f, AngleWeakening.Multiplier(EnumTool.Pickaxe, player, Hit(0.5, 0.5, 1, BlockFacing.UP)), 4);
            Assert.Equal(1f, AngleWeakening.Multiplier(EnumTool.Pickaxe, player, Hit(1, 0.5, 0.5, BlockFacing.EAST)));
            // On an EAST face the axes are Y and Z, so X at 1 is ignored and Z at 1 is the edge.
            Assert.Equal(0.7f, AngleWeakening.Multiplier(EnumTool.Pickaxe, player, Hit(1, 0.5, 1, BlockFacing.EAST)), 4);
            Assert.Equal(1f, AngleWeakening.Multiplier(EnumTool.Knife, player, Hit(0, 0, 0, BlockFacing.UP)));
        }

        [Fact]
        public void GateLetsOneHitThroughPerArmOfTheCurrentSwing()
        {
            // The gate is static, so it is cleared first; arming before any swing has begun lets
            // nothing through.
            DamageGate.ResetAll();
            DamageGate.ArmForImpact(7);
            Assert.False(DamageGate.ConsumeIfValid(7));

            DamageGate.BeginSwing(7);
            DamageGate.ArmForImpact(7);
            Assert.True(DamageGate.ConsumeIfValid(7));
            Assert.False(DamageGate.ConsumeIfValid(7));

            DamageGate.ArmForImpact(7);
            // Beginning a swing after arming discards that arm.
            DamageGate.BeginSwing(7);
            Assert.False(DamageGate.ConsumeIfValid(7));
            // Cleared again so later tests find no leftover swing.
            DamageGate.ResetAll();
        }
    }
}
