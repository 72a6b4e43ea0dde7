/*
 * Returns a damage factor from 0 to 1 that applies the tool's configured moving penalty whenever
 * the player has any motion.
 */
using ImmersiveMining.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Mechanics
{
    internal static class MovementWeakening
    {
        public static float Multiplier(EnumTool tool, IPlayer player)
        {
            if (player?.Entity == null) return 1f;

            var mot = player.Entity.Pos.Motion;
            var speed2 = mot.X * mot.X + mot.Y * mot.Y + mot.Z * mot.Z;
            // Comparing the squared speed avoids a square root, and a speed under 0.001 counts as
            // standing still. For example, an axe with a penalty of 0.4 returns 0.6 while moving,
            // and a knife always returns 1.
            if (speed2 <= 0.000001) return 1f;

            float dmg = tool switch
            {
                EnumTool.Pickaxe => PickaxeConfig.MovingWeakeningPercent,
                EnumTool.Axe     => AxeConfig.MovingWeakeningPercent,
                EnumTool.Shovel  => ShovelConfig.MovingWeakeningPercent,
                _ => 0f
            };

            dmg = GameMath.Clamp(dmg, 0f, 1f);
            return 1f - dmg;
        }
    }
}
