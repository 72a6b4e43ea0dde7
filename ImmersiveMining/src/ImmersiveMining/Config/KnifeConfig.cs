/*
 * Loads knife tuning from ModConfig/ImmersiveMining/Knife.json into static properties, writing a
 * default file first when none exists. Every numeric value is clamped or floored on the way in. A
 * read or parse failure is logged, and every property is then set to a hard-coded fallback. The
 * file is never rewritten, so keys absent from it simply take ConfigData's initializers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Config
{
    public static class KnifeConfig
    {
        public static int    KnifeDamageMultiplier { get; private set; }
        public static float  ShakeAmount           { get; private set; }
        /// <summary>
        /// This is the only property with an initializer; the rest read 0 or false until
        /// LoadOrCreate runs.
        /// </summary>
        public static float[] ShakeFrames          { get; private set; } = { 15, 20, 25 };
        public static bool   RequireBothHands      { get; private set; }
        public static float WeakeningDistance { get; private set; }          /* 1-5 */
        public static int   DurabilityPerHit  { get; private set; }          /* >= 0 */
        public static float DarkWeakeningPercent   { get; private set; }
        public static float MovingWeakeningPercent { get; private set; }
        public static float EdgeWeakeningPercent   { get; private set; }
        public static int StaminaPerHit { get; private set; }

        /// <summary>
        /// Directory creation and the default-file write are outside the try, so their I/O errors
        /// reach the caller.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            var configDir  = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "ImmersiveMining");
            Directory.CreateDirectory(configDir);
            var configFile = Path.Combine(configDir, "Knife.json");

            if (!File.Exists(configFile))
            {
                var def = new ConfigData();
                File.WriteAllText(configFile,
                    JsonSerializer.Serialize(def, new JsonSerializerOptions { WriteIndented = true }));
            }

            try
            {
                var raw   = File.ReadAllText(configFile);
                // Keys are matched case-sensitively, and absent ones keep their initializers. A
                // null document gives a fresh ConfigData, while malformed JSON or a wrongly typed
                // value throws into the catch.
                var cfg   = JsonSerializer.Deserialize<ConfigData>(raw) ?? new ConfigData();

                /* clamp / assign */
                KnifeDamageMultiplier = Math.Max(1, cfg.KnifeDamageMultiplier);
                // A negative ShakeAmount becomes 0, just as the multiplier above is floored at 1
                // (so 0 or -2 becomes 1). Neither value has an upper bound.
                ShakeAmount = Math.Max(0, cfg.ShakeAmount);
                // Exactly three frames are accepted. A null list, or one such as [10, 20], becomes
                // 15, 20, 25, while a new file writes 15, 25, 35. ToArray gives the static its own
                // array rather than the list.
                ShakeFrames = cfg.ShakeFrames?.Count == 3 ? cfg.ShakeFrames.ToArray()
                                                           : new float[] { 15, 20, 25 };
                RequireBothHands = cfg.RequireBothHands;
                // Distances outside 1..5 are pulled in, so 0.5 becomes 1 and 8 becomes 5.
                WeakeningDistance = GameMath.Clamp(cfg.WeakeningDistance, 1f, 5f);
                DurabilityPerHit  = Math.Max(0, cfg.DurabilityPerHit);
                // Each percent is a fraction clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
                DarkWeakeningPercent   = GameMath.Clamp(cfg.DarkWeakeningPercent,   0, 1);
                MovingWeakeningPercent = GameMath.Clamp(cfg.MovingWeakeningPercent, 0, 1);
                EdgeWeakeningPercent   = GameMath.Clamp(cfg.EdgeWeakeningPercent,   0, 1);
                // Negative stamina costs become 0; anything else passes through uncapped.
                StaminaPerHit = cfg.StaminaPerHit < 0 ? 0 : cfg.StaminaPerHit;
            }
            catch (Exception ex)
            {
                api.Logger.Error($"[KnifeConfig] Load failed, using defaults: {ex}");
                // Fallbacks differ from the file defaults (multiplier 4 vs 3, shake 0.15 vs 0.05,
                // both hands true vs false).
                KnifeDamageMultiplier = 4;
                ShakeAmount           = .15f;
                ShakeFrames           = new float[] { 15f, 20f, 25f };
                RequireBothHands      = true;
                WeakeningDistance = 4f;
                DurabilityPerHit  = 1;
                DarkWeakeningPercent   = 0.5f;
                MovingWeakeningPercent = 0.3f;
                EdgeWeakeningPercent   = 0.3f;
                StaminaPerHit          = 15;
            }
        }

        /* ---------- serialisation helper ---------- */
        private sealed class ConfigData
        {
            /// <summary>
            /// Each Comment string is serialized beside its setting. These initializers are both
            /// the values written to a new file and the values kept for keys the file lacks.
            /// </summary>
            public string KnifeDamageMultiplierComment { get; set; } =
                "Base damage-multiplier per knife hit (still gated by vanilla tool-tier).";
            public int KnifeDamageMultiplier { get; set; } = 3;

            public string ShakeAmountComment { get; set; } =
                "Camera shake intensity for every knife impact.";
            public float ShakeAmount { get; set; } = .05f;

            public string ShakeFramesComment { get; set; } =
                "List of impact frames (animation ticks) that count as hits.";
            public List<float> ShakeFrames { get; set; } = new List<float> { 15f, 25f, 35f };

            public string RequireBothHandsComment { get; set; } =
                "If true, knife can only be used with an empty off-hand.";
            public bool RequireBothHands { get; set; } = false;
            
            public string WeakeningDistanceComment { get; set; } =
                "Distance weakening divisor at 5 m. 1 disables the mechanic.";
            public float WeakeningDistance { get; set; } = 4f;

            public string DurabilityPerHitComment { get; set; } =
                "Durability lost per knife impact (0 = off).";
            public int DurabilityPerHit { get; set; } = 1;

            public string DarkWeakeningPercentComment { get; set; } =
                "Strength lost in complete darkness (0-1).";
            public float DarkWeakeningPercent { get; set; } = 0.5f;

            public string MovingWeakeningPercentComment { get; set; } =
                "Strength lost while moving (0-1).";
            public float MovingWeakeningPercent { get; set; } = 0.30f;

            public string EdgeWeakeningPercentComment { get; set; } =
                "Strength lost when hitting block edges (0-1).";
            public float EdgeWeakeningPercent { get; set; } = 0.30f;
            public string StaminaPerHitComment { get; set; } =
                "Stamina consumed per swing when using the tool. 0 disables.";
            public int StaminaPerHit { get; set; } = 15;

        }
    }
}
