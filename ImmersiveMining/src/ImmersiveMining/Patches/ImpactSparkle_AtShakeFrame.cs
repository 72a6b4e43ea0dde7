/*
 * Makes pickaxe and hammer strikes on stone or ore throw a brief burst of white spark particles
 * from the hit point on the client. The burst fires when the swing animation passes the configured
 * shake frame. A Harmony prefix on CollectibleObject.OnBlockBreaking adjusts the hit counter
 * before the original runs. The postfix checks side, tool, material and animation frame, then
 * applies a per-entity cooldown before spawning. The cooldown state lives in a static dictionary
 * shared by all calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using ImmersiveMining.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveMining.Patches
{
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.OnBlockBreaking),
        new[] { typeof(IPlayer), typeof(BlockSelection), typeof(ItemSlot), typeof(float), typeof(float), typeof(int) })]
    internal static class ImpactSparkle_AtShakeFrame
    {
        // A frame counts as the impact when it is within one frame of the target; for example,
        // shake frame 12 matches any current frame from 11 to 13.
        private const float FrameEpsilon = 1.0f;
        // Minimum gap between bursts for one entity. A burst at 1000 ms blocks the next until 1175
        // ms, so several ticks inside the frame window yield one burst.
        private const int CooldownMs = 175;

        static void Prefix(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, ref int counter)
        {
            EnumTool? t = itemslot?.Itemstack?.Collectible?.Tool;
            if (t == EnumTool.Pickaxe || t == EnumTool.Hammer)
            {
                // Because counter is passed by ref, the original method sees the bumped value; for
                // example, 10 becomes 11, so a multiple of five never reaches it for these tools.
                if (counter % 5 == 0) counter++;
            }
        }

        static void Postfix(IPlayer player, BlockSelection blockSel, ItemSlot itemslot,
                            float remainingResistance, float dt, int counter)
        {
            if (player?.Entity?.Api?.Side != EnumAppSide.Client) return;
            if (player?.Entity == null || blockSel == null || itemslot?.Itemstack == null) return;

            EnumTool? t = itemslot.Itemstack.Collectible?.Tool;
            if (t != EnumTool.Pickaxe && t != EnumTool.Hammer) return;

            IWorldAccessor level = player.Entity.World;
            Block b = level?.BlockAccessor?.GetBlock(blockSel.Position);
            if (b == null) return;

            EnumBlockMaterial mat = b.GetBlockMaterial(level.BlockAccessor, blockSel.Position, null);
            // Only stone and ore blocks spark; wood, soil and others return here.
            if (mat != EnumBlockMaterial.Stone && mat != EnumBlockMaterial.Ore) return;

            float shakeFrame = PickaxeConfig.ShakeFrame;
            if (!IsAtImpactFrame(player, shakeFrame, out Vec3f faceN)) return;

            long nowMs = level.ElapsedMilliseconds;
            long entId = player.Entity.EntityId;
            if (lastSpawn.TryGetValue(entId, out long prev) && nowMs - prev < CooldownMs) return;
            // The timestamp is recorded before spawning, and it is keyed by entity ID so each
            // player on the client has its own cooldown.
            lastSpawn[entId] = nowMs;

            // Pushes the spawn point 0.01 along the face normal so particles start just outside
            // the struck face.
            double bx = blockSel.Position.X + blockSel.HitPosition.X + faceN.X * 0.01;
            double by = blockSel.Position.InternalY + blockSel.HitPosition.Y + faceN.Y * 0.01;
            double bz = blockSel.Position.Z + blockSel.HitPosition.Z + faceN.Z * 0.01;

            var rand = level.Rand;
            SimpleParticleProperties p = new SimpleParticleProperties
            {
                MinQuantity = 0f,
                AddQuantity = 8f,
                Color = ColorUtil.ToRgba(255, 255, 255, 128),
                MinPos = new Vec3d(bx, by, bz),
                AddPos = new Vec3d(0, 0, 0),
                MinVelocity = new Vec3f(4 * faceN.X, 4 * faceN.Y, 4 * faceN.Z),
                AddVelocity = new Vec3f((float)(8.0 * (rand.NextDouble() - 0.5)),
                                        (float)(8.0 * (rand.NextDouble() - 0.5)),
                                        (float)(8.0 * (rand.NextDouble() - 0.5))),
                LifeLength = 0.025f,
                GravityEffect = 0f,
                MinSize = 0.03f,
                MaxSize = 0.4f,
                ParticleModel = EnumParticleModel.Cube,
                VertexFlags = 200,
                SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -0.15f)
            };
            level.SpawnParticles(p, null);
        }

        private static bool IsAtImpactFrame(IPlayer ip, float shakeFrame, out Vec3f faceN)
        {
            // Without a current block selection the normal falls back to straight up.
            faceN = ip?.CurrentBlockSelection?.Face?.Normalf ?? new Vec3f(0, 1, 0);
            var p = ip?.Entity;
            if (p == null) return false;

            AnimationManager mgr = null;
            if (ip is IClientPlayer cl)
            {
                // The first-person camera uses the self first-person animator and other camera
                // modes use the third-person one. When neither exists, the entity's general
                // AnimManager is used.
                mgr = cl.CameraMode == EnumCameraMode.FirstPerson ? p.SelfFpAnimManager : p.TpAnimManager;
            }
            if (mgr == null) mgr = p.AnimManager;
            if (mgr == null) return false;

            // Tries the "pickaxenew" animation first, then "pickaxe"; either one at the target
            // frame counts.
            if (AtFrame(mgr, "pickaxenew", shakeFrame)) return true;
            if (AtFrame(mgr, "pickaxe", shakeFrame)) return true;
            return false;
        }

        private static bool AtFrame(AnimationManager mgr, string anim, float target)
        {
            RunningAnimation ra = mgr.GetAnimationState(anim);
            if (ra == null) return false;
            return System.Math.Abs(ra.CurrentFrame - target) <= FrameEpsilon;
        }

        // Maps entity ID to the elapsed milliseconds of its last burst.
        private static readonly Dictionary<long, long> lastSpawn = new Dictionary<long, long>();
    }
}
