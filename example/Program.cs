// The start: plays the engine's part and nothing more. It builds a world in the folder given (or
// a temporary one) and loads both mods. It joins one player holding a pickaxe aimed at a stone
// block, plays one swing and prints what came back; then it places two facing roof slopes under a
// ridge, with an eave below one of them, and prints each piece's worked-out shape and mesh.
using System;
using System.IO;
using System.Linq;
using Host;
using ImmersiveMining;
using ImmersiveMining.Networking;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VSRoofing;

// Without an argument the world goes to a new temporary folder named with the first eight hex
// digits of a fresh GUID, so each run normally starts with no config files.
string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "immersivemining-" + Guid.NewGuid().ToString("N")[..8]);
// Disposing the game at the end leaves the world and then disposes every mod system.
using var game = new Game(folder);
// Both mods have to be loaded before Start. Start runs only the systems already loaded and then
// reads their block types, so the roof pieces looked up further down exist only after it.
game.LoadMod(Path.Combine(AppContext.BaseDirectory, "mods", "immersivemining"), typeof(ImmersiveMiningServer).Assembly);
game.LoadMod(Path.Combine(AppContext.BaseDirectory, "mods", "vsroofing"), typeof(AutoRoofEntity).Assembly);
game.Start();

// RegisterBlock gives the stone the next free id, and id 0 is always air.
Block stone = game.RegisterBlock(new Block
{
    Code = new AssetLocation("rock-granite"), BlockMaterial = EnumBlockMaterial.Stone, Resistance = 6,
    Sounds = new BlockSounds { Hit = new AssetLocation("sounds/block/rock-hit") }
});
var pickaxe = new CollectibleObject { Code = new AssetLocation("pickaxe-iron"), Tool = EnumTool.Pickaxe, Durability = 100, HitAnimation = "pickaxenew" };
var pos = new BlockPos(0, 1, 2);
game.BlockAccessor.SetBlock(stone.Id, pos);

Player player = game.Join();
ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
slot.Itemstack = new ItemStack(pickaxe);
player.CurrentBlockSelection = new BlockSelection { Position = pos, HitPosition = new Vec3d(0.5, 0.5, 0), Face = BlockFacing.NORTH };

Console.WriteLine("Config folder: " + Path.Combine(folder, "ModConfig", "ImmersiveMining"));
foreach (string file in Directory.GetFiles(Path.Combine(folder, "ModConfig", "ImmersiveMining")).Order()) Console.WriteLine("  " + Path.GetFileName(file));
// Every packet delivered in either direction is kept in game.Packets. Last throws if no
// ConfigSyncPacket has been delivered by this point.
var snapshot = game.Packets.Select(p => p.Packet).OfType<ConfigSyncPacket>().Last();
Console.WriteLine($"Applied snapshot: pickaxe multiplier {snapshot.PickaxeDamageMultiplier}, shake frame {snapshot.ShakeFrame}, durability per hit {snapshot.DurabilityPerHit}, knife frames [{string.Join(", ", snapshot.KnifeShakeFrames)}]");

int before = slot.Itemstack.Durability;
// Effects are cleared so that only what the swing causes is printed below.
game.Effects.Clear();
game.MouseDown();
// Forty frames of 1/30 s each make one pass of an animation of the default 40 frames at 30 frames
// a second. The summed float time decides the exact number of ticks.
game.Run(40 / 30f);
game.MouseUp();
// One more tick after MouseUp copies the released button to the server side and lets the client
// stop the hit animation.
game.Tick();

foreach (var hit in game.Packets.Select(p => p.Packet).OfType<DurabilityHitPacket>())
    Console.WriteLine($"Impact packet: {hit.Tool} at block {hit.BlockX}, {hit.BlockY}, {hit.BlockZ} hit {hit.HitX}, {hit.HitY}, {hit.HitZ}, sound {hit.SoundOverride}");
Console.WriteLine($"Tool durability: {before} -> {slot.Itemstack.Durability}");
foreach (var effect in game.Effects.Where(e => e.What != "particles")) Console.WriteLine(effect);
Console.WriteLine($"Particles spawned: {game.Effects.Count(e => e.What == "particles")}");
// A position missing from Damaged prints the block type's full Resistance. That happens when the
// block was never hit, has broken or has healed.
float left = game.MouseInteractions.Damaged.TryGetValue(pos, out var damage) ? damage.RemainingResistance : stone.Resistance;
Console.WriteLine($"Block resistance: {stone.Resistance} -> {left:0.###}");
foreach (string line in game.Log) Console.WriteLine(line);

var pieces = new (string Code, BlockPos Pos)[]
{
    ("autoroof-standard-east", new BlockPos(10, 1, 0)), ("autoroof-standard-west", new BlockPos(12, 1, 0)),
    ("autoroof-ridge-north", new BlockPos(11, 2, 0)), ("autoroof-eave-east", new BlockPos(9, 0, 0)),
};
// All pieces are placed before any of them is read, so each block entity is inspected only once
// the whole group exists.
foreach (var (code, at) in pieces) game.BlockAccessor.SetBlock(game.GetBlockType("vsroofing:" + code).Id, at);
foreach (var (code, at) in pieces)
{
    var piece = game.BlockAccessor.GetBlockEntity<AutoRoofEntity>(at);
    var mesh = game.Tesselate(at);
    // Ridge pieces print one entry per face in BlockFacing.ALLFACES order, with a dash where that
    // face has no value. Other pieces print their single slope, placement and corner type.
    string shape = piece.RoofType == AutoRoofType.Ridge
        ? "faces " + string.Join(" ", piece.RidgeInfo.Select((f, i) => $"{BlockFacing.ALLFACES[i]}={(f is { } v ? $"{v.Slope}/{v.Placement}" : "-")}"))
        : $"slope {piece.Info.Slope} {piece.Info.Placement}, corner {piece.RoofCornerType}";
    Console.WriteLine($"Roof {code} at {at}: {shape}; beams {string.Join(",", piece.Beams.Values.SelectMany(b => b).Select(b => b.Name))}; mesh {mesh.VerticesCount} vertices");
}
