/*
 * Computes three per-tool mining-speed factors from the player's situation. One is a divisor that
 * grows with the distance to the hit point. One is a multiplier that drops in complete darkness.
 * One is a multiplier that drops toward a face's edges. Each reads its strength from the per-tool
 * config class and returns 1, meaning no effect, when inputs are missing, the tool is not covered
 * or the setting is neutral; callers multiply progress by the multipliers and divide it by the
 * divisor.
 */
using System;
using ImmersiveMining.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Mechanics
{
    /// <summary>Distance mining-speed weakening: divisor in [1, Cap], scaled per-tool by the WeakeningDistance config.</summary>
    public static class DistanceWeakening
    {
        private const float MaxReach = 5f;
        private const float FullDamageDist = 1.5f;

        public static float Divisor(EnumTool tool, IPlayer player, BlockSelection sel)
        {
            // Distance is measured from the entity's sided position to the exact hit point on the
            // face; InternalY is used for the block's Y.
            if (sel == null || player?.Entity == null) return 1f;

            Vec3d pp = player.Entity.SidedPos.XYZ;
            double hx = sel.Position.X + sel.HitPosition.X;
            double hy = sel.Position.InternalY + sel.HitPosition.Y;
            double hz = sel.Position.Z + sel.HitPosition.Z;
            double dx = hx - pp.X, dy = hy - pp.Y, dz = hz - pp.Z;
            double dist = GameMath.Sqrt(dx * dx + dy * dy + dz * dz);

            // Hits within 1.5 blocks count at full speed. Beyond that, the divisor ramps linearly
            // and reaches the cap at 5 blocks.
            if (dist <= FullDamageDist) return 1f;

            float cap;
            switch (tool)
            {
                case EnumTool.Pickaxe: cap = PickaxeConfig.WeakeningDistance; break;
                case EnumTool.Axe: cap = AxeConfig.WeakeningDistance; break;
                case EnumTool.Shovel: cap = ShovelConfig.WeakeningDistance; break;
                case EnumTool.Knife: cap = KnifeConfig.WeakeningDistance; break;
                default: return 1f;
            }
            // A cap of 1 or less means no weakening. Otherwise, for example, dist 3.25 gives t =
            // 1.75 / 3.5 = 0.5, and a cap of 3 gives 1 + 2 * 0.5 = 2.
            if (cap <= 1f) return 1f;

            float t = (float)GameMath.Clamp((dist - FullDamageDist) / (MaxReach - FullDamageDist), 0.0, 1.0);
            return 1f + (cap - 1f) * t;
        }
    }

    internal static class DarkWeakening
    {
        public static float Multiplier(EnumTool tool, IPlayer player)
        {
            if (player?.Entity == null) return 1f;

            EntityPos p = player.Entity.SidedPos;
            int px = (int)Math.Floor(p.X);
            int py = (int)Math.Floor(p.Y);
            int pz = (int)Math.Floor(p.Z);

            IWorldAccessor w = player.Entity.World;
            int light = w.BlockAccessor.GetLightLevel(px, py, pz, EnumLightLevelType.MaxLight);
            // Any light above zero at the player's feet block cancels the penalty, so only a light
            // level of exactly 0 applies it.
            if (light > 0) return 1f;

            float darkPct;
            switch (tool)
            {
                case EnumTool.Pickaxe: darkPct = PickaxeConfig.DarkWeakeningPercent; break;
                case EnumTool.Axe: darkPct = AxeConfig.DarkWeakeningPercent; break;
                case EnumTool.Shovel: darkPct = ShovelConfig.DarkWeakeningPercent; break;
                // Knives and any other tool get 0 percent here, so their multiplier stays 1.
                default: darkPct = 0f; break;
            }

            darkPct = (float)GameMath.Clamp(darkPct, 0.0, 1.0);
            // A percent clamped to [0, 1] becomes a speed multiplier; for example, 0.3 gives 0.7.
            return 1f - darkPct;
        }
    }

    internal static class AngleWeakening
    {
        // Only |hit - 0.5| > 0.1875 counts as the edge fringe; below this is the stable center region.
        private const double Dead = 0.1875;

        public static float Multiplier(EnumTool tool, IPlayer player, BlockSelection sel)
        {
            if (sel == null || player == null) return 1f;

            (double u, double v) = sel.Face.Axis switch
            {
                EnumAxis.X => (sel.HitPosition.Z, sel.HitPosition.Y),
                EnumAxis.Y => (sel.HitPosition.X, sel.HitPosition.Z),
                _ => (sel.HitPosition.X, sel.HitPosition.Y),
            };
            // u and v are the hit coordinates in the plane of the struck face, so edgeDist runs
            // from 0 at the face centre to 0.5 at an edge or corner.
            double edgeDist = Math.Max(Math.Abs(u - 0.5), Math.Abs(v - 0.5));
            // For example, u = 0.9 and v = 0.5 give edgeDist 0.4 and t = 0.2125 / 0.3125 = 0.68.
            double t = GameMath.Clamp((edgeDist - Dead) / (0.5 - Dead), 0.0, 1.0);

            float pct;
            switch (tool)
            {
                case EnumTool.Pickaxe: pct = PickaxeConfig.EdgeWeakeningPercent; break;
                case EnumTool.Axe: pct = AxeConfig.EdgeWeakeningPercent; break;
                case EnumTool.Shovel: pct = ShovelConfig.EdgeWeakeningPercent; break;
                default: return 1f;
            }

            pct = (float)GameMath.Clamp(pct, 0.0, 1.0);
            // With pct 0.5 and t 0.68 this returns 1 - 0.34 = 0.66. Knives fall through to the
            // default and return 1.
            return 1f - pct * (float)t;
        }
    }
}
