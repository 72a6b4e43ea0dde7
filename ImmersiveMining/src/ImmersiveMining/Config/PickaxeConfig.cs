/*
 * Loads pickaxe tuning from ModConfig/ImmersiveMining/Pickaxe.json into static properties with
 * private setters. LoadOrCreate writes the ConfigData defaults when the file is missing, then
 * reads it back, floors or clamps each number and copies it to its static. Keys absent from the
 * file keep ConfigData's initializers, and the file is not rewritten to add them. Any failure
 * inside the try is logged, and every property then takes a hard-coded fallback.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Config
{
    public static class PickaxeConfig
    {
        /// <summary>
        /// With no initializers, every property reads 0 or false until LoadOrCreate has run.
        /// </summary>
        public static int   PickaxeDamageMultiplier { get; private set; }
        public static float ShakeAmount             { get; private set; }
        public static float ShakeFrame              { get; private set; }
        public static bool  RequireBothHands        { get; private set; }
        public static float WeakeningDistance { get; private set; }  /* 1-5 */
        public static int   DurabilityPerHit  { get; private set; }  /* >= 0 */
        public static float DarkWeakeningPercent      { get; private set; }
        public static float MovingWeakeningPercent    { get; private set; }
        public static float EdgeWeakeningPercent      { get; private set; }
        public static int StaminaPerHit { get; private set; }

        /// <summary>
        /// Only the steps inside the try are covered by the fallbacks. An I/O error while creating
        /// the directory or writing the default file propagates to the caller.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            var configDir = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "ImmersiveMining");
            Directory.CreateDirectory(configDir);
            var configFile = Path.Combine(configDir, "Pickaxe.json");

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
                // Matching is case-sensitive, so a key with other casing is ignored and its
                // default kept. A file holding null gives a fresh ConfigData, and malformed JSON
                // or a wrongly typed value throws into the catch.
                var loaded   = JsonSerializer.Deserialize<ConfigData>(jsonText)
                               ?? new ConfigData();

                // Values are floored, not capped: a multiplier of 0 becomes 1, while 50 passes
                // through unchanged.
                PickaxeDamageMultiplier =
                        loaded.PickaxeDamageMultiplier < 1 ? 1 : loaded.PickaxeDamageMultiplier;
                ShakeAmount =
                        loaded.ShakeAmount < 0 ? 0f : loaded.ShakeAmount;
                // ShakeFrame is only floored at 0, so any non-negative frame, whole or fractional,
                // is accepted.
                ShakeFrame =
                        loaded.ShakeFrame  < 0 ? 0f : loaded.ShakeFrame;
                RequireBothHands = loaded.RequireBothHands;
                // The distance is clamped into 1..5. A value of 0.5 becomes 1, which per the file
                // text turns distance weakening off, and 9 becomes 5.
                WeakeningDistance = GameMath.Clamp(loaded.WeakeningDistance, 1f, 5f);
                DurabilityPerHit  = loaded.DurabilityPerHit < 0 ? 0 : loaded.DurabilityPerHit;
                // The three percents are fractions clamped to 0..1, so 40 becomes 1 rather than
                // 0.4.
                DarkWeakeningPercent   = GameMath.Clamp(loaded.DarkWeakeningPercent,   0f, 1f);
                MovingWeakeningPercent = GameMath.Clamp(loaded.MovingWeakeningPercent, 0f, 1f);
                EdgeWeakeningPercent   = GameMath.Clamp(loaded.EdgeWeakeningPercent,   0f, 1f);
                // Negative stamina costs become 0.
                StaminaPerHit = loaded.StaminaPerHit < 0 ? 0 : loaded.StaminaPerHit;
            }
            catch (Exception ex)
            {
                // Every property is reset here, whatever the file held. Besides the multiplier,
                // MovingWeakeningPercent falls back to 0.3 while a new file writes 0.4; the other
                // fallbacks match the file defaults.
                api.Logger.Error($"[PickaxeConfig] Load failed: {ex}");
                // The fallback multiplier is 8, while the default file uses 12.
                PickaxeDamageMultiplier = 8;
                ShakeAmount             = 0.25f;
                ShakeFrame              = 6f;
                RequireBothHands        = true;
                WeakeningDistance = 4f;
                DurabilityPerHit  = 1;
                DarkWeakeningPercent   = 0.5f;
                MovingWeakeningPercent = 0.3f;
                EdgeWeakeningPercent   = 0.3f;
                StaminaPerHit          = 25;
            }
        }

        /* ---------------------- JSON model + comments ---------------------- */
        private class ConfigData
        {
            /// <summary>
            /// This is the serialization model. Each Comment string is written beside its setting,
            /// and the initializers are what a new file holds and what absent keys keep.
            /// </summary>
            public string PickaxeDamageMultiplierComment { get; set; } =
                "How strong each pickaxe impact is, higher = more block damage per hit, lower = less. Higher numbers will make the block to be insta mined. Rembemer! This is still rulled by vanilla tool tier and mining speed multipliers.";
            public int PickaxeDamageMultiplier { get; set; } = 12;

            public string ShakeAmountComment { get; set; } =
                "How much the camera shakes with each impact.";
            public float ShakeAmount { get; set; } = 0.25f;

            public string ShakeFrameComment { get; set; } =
                "Exact Impact frame of the animation that will trigger the effects: Camera shake, particles, sound, and damage. Change this only if you use a custom pickaxe animation with a different impact frame or if you want to revert back to the vanilla animation.";
            public float ShakeFrame { get; set; } = 6f;

            /// <summary>
            /// MechanicsExplanation has no paired setting; it is a note written into the file
            /// alongside the settings.
            /// </summary>
            public string MechanicsExplanation { get; set; } =
                "-----Those mechanics are cumulative, all of them gets into consideration to the final damage you deal, to disable one simply set it to 0-----";

            public string RequireBothHandsComment { get; set; } =
                "If true the pickaxe can only be used with an empty offhand.";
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
            public int StaminaPerHit { get; set; } = 25;
        }
    }
}
