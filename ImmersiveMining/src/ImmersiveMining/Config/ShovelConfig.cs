/*
 * Loads shovel tuning from ModConfig/ImmersiveMining/Shovel.json into static properties with
 * private setters. When the file is missing, LoadOrCreate first writes ConfigData's defaults, then
 * reads the file, floors or clamps each number and assigns it to its static. Absent keys fall back
 * to ConfigData's initializers without the file being rewritten.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Config
{
    public static class ShovelConfig
    {
        /// <summary>
        /// These start at 0 or false and receive real values only from LoadOrCreate.
        /// </summary>
        public static int   ShovelDamageMultiplier { get; private set; }
        public static float ShakeAmount            { get; private set; }
        public static float ShakeFrame             { get; private set; }
        public static bool  RequireBothHands       { get; private set; }
        public static float WeakeningDistance { get; private set; }
        public static int   DurabilityPerHit  { get; private set; }
        public static float DarkWeakeningPercent { get; private set; }
        public static float MovingWeakeningPercent { get; private set; }
        public static float EdgeWeakeningPercent { get; private set; }
        public static int StaminaPerHit { get; private set; }

        /// <summary>
        /// If the file exists but is unreadable or malformed, every value is reset by the catch
        /// block, and the file is left as is.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            // These steps run before the try, so an I/O error while creating the folder or writing
            // the default file is thrown to the caller, not handled by the catch.
            var configDir = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "ImmersiveMining");
            Directory.CreateDirectory(configDir);
            var configFile = Path.Combine(configDir, "Shovel.json");

            // An existing file is never overwritten or extended here; only its absence triggers a
            // write.
            if (!File.Exists(configFile))
            {
                var defaults = new ConfigData();
                var json = JsonSerializer.Serialize(defaults,
                        new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configFile, json);
            }

            try
            {
                var jsonText = File.ReadAllText(configFile);
                // Keys are matched case-sensitively, and absent ones keep their initializers. A
                // file holding the literal null yields a fresh ConfigData.
                var loaded   = JsonSerializer.Deserialize<ConfigData>(jsonText)
                               ?? new ConfigData();

                // These are lower bounds only: a multiplier under 1 becomes 1, a negative shake
                // amount or frame becomes 0, and large values pass through.
                ShovelDamageMultiplier =
                        loaded.ShovelDamageMultiplier < 1 ? 1 : loaded.ShovelDamageMultiplier;
                ShakeAmount =
                        loaded.ShakeAmount < 0 ? 0f : loaded.ShakeAmount;
                ShakeFrame =
                        loaded.ShakeFrame  < 0 ? 0f : loaded.ShakeFrame;
                RequireBothHands = loaded.RequireBothHands;
                // The distance is clamped to 1..5, so 0 becomes 1 and 6.5 becomes 5.
                WeakeningDistance = GameMath.Clamp(loaded.WeakeningDistance, 1f, 5f);
                // Negative durability costs become 0, as do negative stamina costs below.
                DurabilityPerHit  = loaded.DurabilityPerHit < 0 ? 0 : loaded.DurabilityPerHit;
                // Percents are fractions in 0..1, so a value of 30 meant as a percentage is
                // clamped to 1.
                DarkWeakeningPercent   = GameMath.Clamp(loaded.DarkWeakeningPercent,   0f, 1f);
                MovingWeakeningPercent = GameMath.Clamp(loaded.MovingWeakeningPercent, 0f, 1f);
                EdgeWeakeningPercent   = GameMath.Clamp(loaded.EdgeWeakeningPercent,   0f, 1f);
                StaminaPerHit = loaded.StaminaPerHit < 0 ? 0 : loaded.StaminaPerHit;
            }
            catch (Exception ex)
            {
                // The fallbacks differ from a new file in four values: multiplier 8 vs 12, shake
                // 0.25 vs 0.15, frame 18 vs 15, and moving weakening 0.3 vs 0.4.
                api.Logger.Error($"[ShovelConfig] Load failed: {ex}");
                ShovelDamageMultiplier = 8;
                ShakeAmount            = 0.25f;
                ShakeFrame             = 18f;
                RequireBothHands       = true;
                WeakeningDistance = 4f;
                DurabilityPerHit  = 1;
                DarkWeakeningPercent   = 0.5f;
                MovingWeakeningPercent = 0.3f;
                EdgeWeakeningPercent   = 0.3f;
                StaminaPerHit          = 15;
            }
        }

        /// <summary>
        /// This is the serialization model. Each Comment string is written into the JSON beside its
        /// setting, and the initializers are what a new file holds and what absent keys keep.
        /// </summary>
        private class ConfigData
        {
            public string ShovelDamageMultiplierComment { get; set; } =
                "How strong each shovel impact is. Higher = more block damage per hit, lower = less. Still ruled by vanilla tool tier and mining speed.";
            public int ShovelDamageMultiplier { get; set; } = 12;

            public string ShakeAmountComment { get; set; } =
                "How much the camera shakes with each dig impact.";
            public float ShakeAmount { get; set; } = 0.15f;

            public string ShakeFrameComment { get; set; } =
                "Exact impact frame of the shovel animation that triggers camera shake, particles, sound, and damage.";
            public float ShakeFrame { get; set; } = 15f;

            /// <summary>
            /// MechanicsExplanation has no paired setting; it is a note written into the file among
            /// the settings.
            /// </summary>
            public string MechanicsExplanation { get; set; } =
                "-----Those mechanics are cumulative, all of them gets into consideration to the final damage you deal, to disable one simply set it to 0-----";

            public string RequireBothHandsComment { get; set; } =
                "If true the shovel can only be used with an empty offhand.";
            public bool RequireBothHands { get; set; } = true;

            public string WeakeningDistanceComment { get; set; } =
                "The further away you are to the target block the weaker your swings are. At max reach (5 blocks) the damage you deal to a block with DamageMultiplier is divided by the value below. This penalty begins at 1,5 blocks distance. Changing this value to 1 removes this mechanic";
            /// <summary>
            /// The default is 4; whatever is read is clamped to 1..5 by LoadOrCreate.
            /// </summary>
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
