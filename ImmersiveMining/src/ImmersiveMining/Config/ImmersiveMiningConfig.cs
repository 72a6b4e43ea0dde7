/*
 * Loads the mod's global switches from ModConfig/ImmersiveMining/ImmersiveMining.json into static
 * properties with private setters. LoadOrCreate writes a default file when none exists,
 * deserializes it into the private ConfigData model, rewrites the file if any expected key is
 * absent, and only then copies each value into its static. Before the first call, the statics hold
 * their initializer values. A read or parse failure is logged and answered with fallback values
 * instead of being thrown.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vintagestory.API.MathTools;

namespace ImmersiveMining.Config
{
    /// <summary>
    /// The initializers are the values seen before the first load, and the four Enable toggles keep
    /// them if that load fails.
    /// </summary>
    public static class ImmersiveMiningConfig
    {
        /* Chopping patch settings */
        public static bool PerHitDamage { get; private set; } = true;
        public static bool BlockRegeneration { get; private set; } = true;
        /// <summary>
        /// The interval is copied from the file without a range check, so zero or a negative number
        /// reaches readers unchanged.
        /// </summary>
        public static int  BlockRegenerationInterval { get; private set; } = 5;
        public static bool NoVanillaParticles { get; private set; } = true;

        /* Per-tool settings */
        public static bool EnablePickaxe { get; private set; } = true;
        public static bool EnableAxe { get; private set; } = true;
        public static bool EnableShovel { get; private set; } = true;
        public static bool EnableKnife { get; private set; } = true;
        public static bool ExhaustedOnlyBlocker { get; private set; } = false;

        /// <summary>
        /// The directory creation and the default-file write run before the try, so an I/O error
        /// there propagates to the caller instead of reaching the fallbacks.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            /* Path & defaults */
            var configDir = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "ImmersiveMining");
            Directory.CreateDirectory(configDir);
            var configFile = Path.Combine(configDir, "ImmersiveMining.json");

            if (!File.Exists(configFile))
            {
                var def = new ConfigData();
                var json = JsonSerializer.Serialize(def,
                        new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configFile, json);
            }

            try
            {
                /* Read file */
                var jsonText = File.ReadAllText(configFile);
                // Only keys present in the file are assigned, and they are matched
                // case-sensitively, so absent keys keep ConfigData's initializers. A file holding
                // the literal null yields a fresh ConfigData, and malformed JSON or a wrongly
                // typed value throws into the catch.
                var cfg      = JsonSerializer.Deserialize<ConfigData>(jsonText) ?? new ConfigData();

                /* If ANY key is missing, rewrite JSON */
                bool needsRewrite = false;
                // The text is parsed a second time only to see which keys exist at the root. A
                // root that is not an object makes TryGetProperty throw, which the catch handles.
                using var doc = JsonDocument.Parse(jsonText);
                // One absent key is enough: a file lacking EnableKnife deserializes with
                // EnableKnife true and is rewritten with that key added. Vigor is checked by its
                // own name because it has no Comment suffix.
                if (Missing("PerHitDamage"))          needsRewrite = true;
                if (Missing("BlockRegeneration"))     needsRewrite = true;
                if (Missing("BlockRegenerationInterval")) needsRewrite = true;
                if (Missing("NoVanillaParticles"))    needsRewrite = true;
                if (Missing("EnablePickaxe"))         needsRewrite = true;
                if (Missing("EnableAxe"))             needsRewrite = true;
                if (Missing("EnableShovel"))          needsRewrite = true;
                if (Missing("EnableKnife"))           needsRewrite = true;
                if (Missing("ExhaustedOnlyBlocker")) needsRewrite = true;

                if (Missing("PerHitDamageComment"))      needsRewrite = true;
                if (Missing("BlockRegenerationComment")) needsRewrite = true;
                if (Missing("BlockRegenerationIntervalComment")) needsRewrite = true;
                if (Missing("NoVanillaParticlesComment"))needsRewrite = true;
                if (Missing("EnablePickaxeComment"))     needsRewrite = true;
                if (Missing("EnableAxeComment"))         needsRewrite = true;
                if (Missing("EnableShovelComment"))      needsRewrite = true;
                if (Missing("EnableKnifeComment"))       needsRewrite = true;
                if (Missing("Vigor"))                    needsRewrite = true;
                if (Missing("ExhaustedOnlyBlockerComment")) needsRewrite = true;

                // The rewrite serializes the merged model, keeping values the user set, adding
                // defaults for missing keys and dropping keys ConfigData does not declare. With
                // nothing missing, the file is left alone. No static is assigned until reading,
                // checking and rewriting have succeeded, so an exception in those steps leaves the
                // statics to the catch.
                if (needsRewrite)
                {
                    var newJson = JsonSerializer.Serialize(cfg,
                            new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(configFile, newJson);
                }

                /* Copy to statics */
                PerHitDamage        = cfg.PerHitDamage;
                BlockRegeneration   = cfg.BlockRegeneration;
                BlockRegenerationInterval = cfg.BlockRegenerationInterval;
                NoVanillaParticles  = cfg.NoVanillaParticles;
                EnablePickaxe       = cfg.EnablePickaxe;
                EnableAxe           = cfg.EnableAxe;
                EnableShovel        = cfg.EnableShovel;
                EnableKnife         = cfg.EnableKnife;
                ExhaustedOnlyBlocker = cfg.ExhaustedOnlyBlocker;

                /* Local helper inside the try scope */
                bool Missing(string key) => !doc.RootElement.TryGetProperty(key, out _);
            }
            catch (Exception ex)
            {
                // Only five settings are reset here, and the four Enable toggles keep what they
                // held before the call. NoVanillaParticles falls back to false, although a new
                // file sets it true.
                api.Logger.Error($"[ImmersiveMiningConfig] Load failed: {ex}");

                /* Fall-back defaults on any error */
                PerHitDamage          = true;
                BlockRegeneration     = true;
                BlockRegenerationInterval = 5;
                NoVanillaParticles    = false;
                ExhaustedOnlyBlocker  = false;
            }
        }

        /// <summary>
        /// Public get/set properties let System.Text.Json read and write this model, and each
        /// Comment string is written into the file beside its setting.
        /// </summary>
        private class ConfigData
        {
            /* core mechanic */
            public string PerHitDamageComment { get; set; } =
                "When true tools will deal per swing damage to blocks. when false block breaking works like vanilla. This is the mod core mechanic.";

            public bool PerHitDamage { get; set; } = true;

            /* regeneration */
            public string BlockRegenerationComment { get; set; } =
                "When true broken blocks slowly repair themselves according to the interval below. When false, vanilla logic runs.";
            public bool BlockRegeneration { get; set; } = true;
            public string BlockRegenerationIntervalComment { get; set; } =
                "How many seconds to wait before repairing broken blocks (only applies if regeneration is enabled).";
            public int BlockRegenerationInterval { get; set; } = 5;

            public string NoVanillaParticlesComment { get; set; } =
                "When true vanilla particles wont trigger when you mine with the tools this mod change.";
            public bool NoVanillaParticles { get; set; } = true;

            /* per-tool toggles */
            public string EnablePickaxeComment { get; set; } =
                "If true, the per hit patch applies to pickaxes.";
            public bool EnablePickaxe { get; set; } = true;

            public string EnableAxeComment { get; set; } =
                "If true, the per hit patch applies to axes.";
            public bool EnableAxe { get; set; } = true;

            public string EnableShovelComment { get; set; } =
                "If true, the per hit patch applies to shovels.";
            public bool EnableShovel { get; set; } = true;

            public string EnableKnifeComment { get; set; } =
                "If true, the per hit patch applies to knives.";
            public bool EnableKnife { get; set; } = true;

            public string Vigor { get; set; } =
                "This will apply if you have Vigor loaded.";

            public string ExhaustedOnlyBlockerComment { get; set; } =
                "When true, tool usage is blocked only if player is exhausted. When false, it is also blocked if current stamina is below the tool configured cost.";
            public bool ExhaustedOnlyBlocker { get; set; } = false;
        }
    }
}
