/*
 * Builds a fresh game for each test and tears it down on Dispose. The game gets a temp folder with
 * any config files and the loaded mod, plus the second mod when vigor is set. It also gets three
 * registered blocks, and four static tools are available. Tests call Join to place a block and aim
 * at it, Swing to run whole swings, and Resistance to read what is left of the block.
 */
using System;
using System.IO;
using Host;
using ImmersiveMining;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A world with the mod loaded, a few vanilla blocks and the four tools.</summary>
    public sealed class TestWorld : IDisposable
    {
        /// <summary>
        /// A new GUID keeps each world's files apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "immersivemining-test-" + Guid.NewGuid().ToString("N"));
        public readonly Game Game;
        public Player Player;
        public Block Stone, Soil, GrownLog;
        public readonly BlockPos Target = new(0, 1, 2);

        public static CollectibleObject Tool(EnumTool tool, string anim) => new() { Code = new AssetLocation(tool.ToString().ToLower()), Tool = tool, HitAnimation = anim };
        public static readonly CollectibleObject Pickaxe = Tool(EnumTool.Pickaxe, "pickaxenew"), Axe = Tool(EnumTool.Axe, "axechopnew"),
            Shovel = Tool(EnumTool.Shovel, "shoveldignew"), Knife = Tool(EnumTool.Knife, "knifecutnew");

        public string ConfigDir => Path.Combine(Folder, "ModConfig", "ImmersiveMining");

        /// <summary>Config files written before the start, by name.</summary>
        public TestWorld(bool vigor = false, params (string File, string Json)[] configs)
        {
            Directory.CreateDirectory(ConfigDir);
            // Configs are written before the mod loads so that start reads them.
            foreach (var (file, json) in configs) File.WriteAllText(Path.Combine(ConfigDir, file), json);
            Game = new Game(Folder);
            Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "mods", "immersivemining"), typeof(ImmersiveMiningServer).Assembly);
            if (vigor) Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "mods", "vigor"), typeof(Vigor.VigorModSystem).Assembly);
            Game.Start();
            // All three blocks start at resistance 6, the value tests compare against. The log has
            // no hit sound, so the tool's default is used.
            Stone = Game.RegisterBlock(new Block { Code = new AssetLocation("rock-granite"), BlockMaterial = EnumBlockMaterial.Stone, Resistance = 6, Sounds = new BlockSounds { Hit = new AssetLocation("sounds/block/rock-hit") } });
            Soil = Game.RegisterBlock(new Block { Code = new AssetLocation("soil-medium"), BlockMaterial = EnumBlockMaterial.Soil, Resistance = 6, Sounds = new BlockSounds { Hit = new AssetLocation("sounds/block/dirt") } });
            GrownLog = Game.RegisterBlock(new Block { Code = new AssetLocation("log-grown-pine-ud"), BlockMaterial = EnumBlockMaterial.Wood, Resistance = 6 });
        }

        /// <summary>Joins, holding the tool, aimed at the middle of the north face of the block put at Target.</summary>
        public Player Join(CollectibleObject tool, Block block = null)
        {
            Game.BlockAccessor.SetBlock((block ?? Stone).Id, Target);
            Player = Game.Join();
            Player.InventoryManager.ActiveHotbarSlot.Itemstack = tool == null ? null : new ItemStack(tool);
            Player.CurrentBlockSelection = new BlockSelection { Position = Target, HitPosition = new Vec3d(0.5, 0.5, 0), Face = BlockFacing.NORTH };
            return Player;
        }

        /// <summary>Holds the mouse down for the given number of 40-frame swings, then lets go.</summary>
        public void Swing(int swings = 1)
        {
            Game.MouseDown();
            // At 30 frames a second, a 40-frame swing lasts 40/30 s. The closing tick lets the
            // release take effect.
            Game.Run(swings * 40 / 30f);
            Game.MouseUp();
            Game.Tick();
        }

        /// <summary>
        /// Uses the remaining resistance from Target's damage entry if there is one, else the
        /// block's full resistance, so 6 means untouched.
        /// </summary>
        public float Resistance => Game.MouseInteractions.Damaged.TryGetValue(Target, out var d) ? d.RemainingResistance : Game.BlockAccessor.GetBlock(Target).Resistance;

        public void Dispose()
        {
            // The game is disposed before its folder is deleted recursively.
            Game.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
