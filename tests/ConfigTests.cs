/*
 * Checks config loading through a fresh TestWorld, whose first argument turns Vigor off and whose
 * extra pairs are written into the config folder before start. A fresh start writes the global
 * file plus one file per tool with their defaults. A file that cannot be parsed leaves the
 * defaults in place and logs an error. Out-of-range values are clamped, and a global file that
 * lacks keys is written back with them filled in.
 */
using System.IO;
using System.Text.Json;
using ImmersiveMining.Config;
using Xunit;

namespace Tests
{
    /// <summary>The config files the server writes, reads and clamps.</summary>
    public class ConfigTests
    {
        [Fact]
        public void StartWritesTheFiveFilesWithDefaults()
        {
            using var w = new TestWorld();
            foreach (var name in new[] { "ImmersiveMining", "Pickaxe", "Axe", "Shovel", "Knife" })
                Assert.True(File.Exists(Path.Combine(w.ConfigDir, name + ".json")), name);
            using var pickaxe = JsonDocument.Parse(File.ReadAllText(Path.Combine(w.ConfigDir, "Pickaxe.json")));
            Assert.Equal(12, pickaxe.RootElement.GetProperty("PickaxeDamageMultiplier").GetInt32());
            Assert.Equal(12, PickaxeConfig.PickaxeDamageMultiplier);
            Assert.Equal(new float[] { 15, 25, 35 }, KnifeConfig.ShakeFrames);
        }

        [Fact]
        public void MalformedFileFallsBackAndLogsTheError()
        {
            using var w = new TestWorld(false, ("Pickaxe.json", "{ not json"));
            // A file that fails to parse leaves the multiplier at 8, not the 12 that a fresh start
            // writes to disk.
            Assert.Equal(8, PickaxeConfig.PickaxeDamageMultiplier);
            Assert.Contains(w.Game.Log, l => l.StartsWith("[Error] [PickaxeConfig] Load failed"));
        }

        [Fact]
        public void ValuesAreClampedAndAMissingGlobalKeyRewritesTheFile()
        {
            using var w = new TestWorld(false,
                ("Pickaxe.json", "{\"PickaxeDamageMultiplier\": 0, \"WeakeningDistance\": 9, \"EdgeWeakeningPercent\": 2}"),
                ("Knife.json", "{\"ShakeFrames\": [1, 2]}"),
                ("ImmersiveMining.json", "{\"BlockRegenerationInterval\": 3}"));
            // The traced clamps are a multiplier of 0 raised to 1, a distance of 9 cut to 5, and a
            // percent of 2 cut to 1.
            Assert.Equal((1, 5f, 1f), (PickaxeConfig.PickaxeDamageMultiplier, PickaxeConfig.WeakeningDistance, PickaxeConfig.EdgeWeakeningPercent));
            // A two-entry array is not kept as given: it comes back as 15, 20, 25, which is not
            // the fresh default of 15, 25, 35.
            Assert.Equal(new float[] { 15, 20, 25 }, KnifeConfig.ShakeFrames);
            Assert.Equal(3, ImmersiveMiningConfig.BlockRegenerationInterval);
            string global = File.ReadAllText(Path.Combine(w.ConfigDir, "ImmersiveMining.json"));
            Assert.Contains("\"PerHitDamage\": true", global);
            Assert.Contains("\"BlockRegenerationInterval\": 3", global);
        }
    }
}
