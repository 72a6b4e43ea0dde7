/*
 * Reads the axe tuning values from ModConfig/ImmersiveMining/Axe.json and exposes them as static
 * read-only properties for the axe mechanics. If the file does not exist, a file of defaults is
 * written first. LoadOrCreate must run before any property is read, because until then every
 * number is 0 and RequireBothHands is false. Values read from the file are clamped into fixed
 * ranges. Any read or parse error replaces the whole set with hardcoded fallbacks and logs the
 * exception.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Config
{
    public static class AxeConfig
    {
        /// <summary>
        /// After loading this is at least 1, because a file value of 0 or below becomes 1.
        /// AxeTreeDamageMultiplier follows the same rule.
        /// </summary>
        public static int AxeDamageMultiplier { get; private set; }
        public static int AxeTreeDamageMultiplier { get; private set; }
        public static float ShakeAmount { get; private set; }
        public static float ShakeFrame { get; private set; }
        public static bool RequireBothHands { get; private set; }
        /// <summary>
        /// After loading this stays between 1 and 5. The file text describes 1 as the value that
        /// turns off the distance penalty.
        /// </summary>
        public static float WeakeningDistance { get; private set; }
        public static int DurabilityPerHit { get; private set; }
        
        /// <summary>
        /// These are fractions from 0 to 1, not whole percentages. A file value of 40 clamps to 1,
        /// which is the full penalty, while 0.4 means 40 percent.
        /// </summary>
        public static float DarkWeakeningPercent { get; private set; }
        public static float MovingWeakeningPercent { get; private set; }
        
        public static float EdgeWeakeningPercent { get; private set; }
        
        public static int StaminaPerHit { get; private set; }
        
        /// <summary>
        /// The step that creates the directory and writes defaults sits outside the try block. If
        /// that step fails, the exception goes to the caller and the fallbacks are never applied.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            var dataDir = api.GetOrCreateDataPath("ModConfig");
            var modDir = Path.Combine(dataDir, "ImmersiveMining");
            Directory.CreateDirectory(modDir);

            var path = Path.Combine(modDir, "Axe.json");

            // An existing file is never rewritten, so a setting added to ConfigData only appears
            // in newly created files. A key missing from an old file still gets its property
            // initializer value when the file is deserialized.
            if (!File.Exists(path))
            {
                var defaults = new ConfigData();
                var optsWrite = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(path, JsonSerializer.Serialize(defaults, optsWrite));
            }

            try
            {
                var json = File.ReadAllText(path);
                // A file whose content is just the JSON literal null deserializes to null and
                // falls back to the defaults. The default System.Text.Json options match property
                // names case-sensitively, so a key with different casing is ignored and keeps its
                // default.
                var cfg = JsonSerializer.Deserialize<ConfigData>(json) ?? new ConfigData();

                AxeDamageMultiplier = cfg.AxeDamageMultiplier < 1 ? 1 : cfg.AxeDamageMultiplier;
                AxeTreeDamageMultiplier = cfg.AxeTreeDamageMultiplier < 1 ? 1 : cfg.AxeTreeDamageMultiplier;
                ShakeAmount = cfg.ShakeAmount < 0f ? 0f : cfg.ShakeAmount;
                ShakeFrame = cfg.ShakeFrame < 0f ? 0f : cfg.ShakeFrame;
                RequireBothHands = cfg.RequireBothHands;
                // For example, 0.5 becomes 1, 7 becomes 5, and 4 stays 4.
                WeakeningDistance = GameMath.Clamp(cfg.WeakeningDistance, 1f, 5f);
                DurabilityPerHit = cfg.DurabilityPerHit < 0 ? 0 : cfg.DurabilityPerHit;
                DarkWeakeningPercent = GameMath.Clamp(cfg.DarkWeakeningPercent, 0f, 1f);
                MovingWeakeningPercent = GameMath.Clamp(cfg.MovingWeakeningPercent, 0f, 1f);
                EdgeWeakeningPercent = GameMath.Clamp(cfg.EdgeWeakeningPercent, 0f, 1f);
                StaminaPerHit = cfg.StaminaPerHit < 0 ? 0 : cfg.StaminaPerHit;
            }
            catch (Exception ex)
            {
                // On a read or parse error, hardcoded fallbacks are used. These differ from the
                // ConfigData defaults: multiplier 8 vs 12, shake frame 26 vs 22, moving weakening
                // 0.3 vs 0.4.
                api.Logger.Error($"[AxeConfig] Load failed: {ex}");
                AxeDamageMultiplier = 8;
                AxeTreeDamageMultiplier = 20;
                ShakeAmount = 0.35f;
                ShakeFrame = 26f;
                RequireBothHands = true;
                WeakeningDistance = 4f;
                DurabilityPerHit = 1;
                DarkWeakeningPercent = 0.50f;
                MovingWeakeningPercent = 0.30f;
                EdgeWeakeningPercent = 0.30f;
                StaminaPerHit = 15;
            }
        }
        
        /// <summary>
        /// Defines the layout of Axe.json. Each *Comment string, and MechanicsExplanation, is
        /// written next to its setting so the file explains itself. On load these strings are read
        /// back but never used.
        /// </summary>
        private class ConfigData
        {
            public string AxeDamageMultiplierComment { get; set; } =
                "How strong each axe impact is, higher = more block damage per hit, lower = less. Higher numbers will make the block to be insta mined. Rembemer! This is still rulled by vanilla tool tier and mining speed multipliers.";
            public int AxeDamageMultiplier { get; set; } = 12;

            public string AxeTreeDamageMultiplierComment { get; set; } =
                "Damage for chopping grown tree logs. Raise this to make trees fall faster.";
            public int AxeTreeDamageMultiplier { get; set; } = 20;

            public string ShakeAmountComment { get; set; } =
                "How much the camera shakes with each impact.";
            public float ShakeAmount { get; set; } = 0.35f;

            public string ShakeFrameComment { get; set; } =
                "Exact Impact frame of the animation that will trigger the effects: Camera shake, particles, sound, and damage. Change this only if you use a custom axe animation with a different impact frame or if you want to revert back to the vanilla animation.";
            public float ShakeFrame { get; set; } = 22f;

            public string MechanicsExplanation { get; set; } =
                "-----Those mechanics are cumulative, all of them gets into consideration to the final damage you deal, to disable one simply set it to 0-----";
            
            public string RequireBothHandsComment { get; set; } =
                "If true the axe can only be used with an empty offhand.";
            public bool RequireBothHands { get; set; } = true;

            public string WeakeningDistanceComment { get; set; } =
                "The further away you are to the target block the weaker your swings are. At max reach (5 blocks) the damage you deal to a block with DamageMultiplier is divided by the value below. This penalty begins at 1,5 blocks distance. Changing this value to 1 removes this mechanic";
            public float WeakeningDistance { get; set; } = 4f;

            public string DurabilityPerHitComment { get; set; } =
                "Durability consumed on every impact. 0 disables this mechanic.";
            public int DurabilityPerHit { get; set; } = 1;

            public string DarkWeakeningPercentComment { get; set; } =
                "Percentage of strength lost in total darkness. Set to 0 to disable this.";
            public float DarkWeakeningPercent { get; set; } = 0.5f;

            public string MovingWeakeningPercentComment { get; set; } =
                "Percentage of strength lost when the player is moving during a swing. Set to 0 to disable this.";
            public float MovingWeakeningPercent { get; set; } = 0.4f;

            public string EdgeWeakeningPercentComment { get; set; } =
                "Percentage of strength lost when the hit lands on the edge of a block face.";
            public float EdgeWeakeningPercent { get; set; } = 0.3f;
            
            public string StaminaPerHitComment { get; set; } =
                "Stamina consumed per swing when using the tool. 0 disables.";
            public int StaminaPerHit { get; set; } = 15;            
        }
    }
}
