/*
 * Loads the roofing mod from the build output's mods folder into a Game rooted in a temporary
 * folder, then places auto-roof blocks by type and side. Each test reads back the slope,
 * placement, corner and ridge data that the placed entities settle on. Later placements change
 * what earlier entities report, so the tests read entities again after each step. Dispose shuts
 * the game down and then deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VSRoofing;
using Xunit;

namespace Tests
{
    /// <summary>Roof pieces placed in a world with the roofing mod loaded.</summary>
    public sealed class RoofTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test gets its own
        /// folder and game.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "vsroofing-test-" + Guid.NewGuid().ToString("N"));
        readonly Game game;

        public RoofTests()
        {
            game = new Game(folder);
            game.LoadMod(Path.Combine(AppContext.BaseDirectory, "mods", "vsroofing"), typeof(AutoRoofEntity).Assembly);
            game.Start();
        }

        public void Dispose()
        {
            game.Dispose();
            // The folder is deleted only if it exists, and recursively, since the game may have
            // written into it.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        AutoRoofEntity Place(string type, string side, int x, int y, int z, EaveVariant eave = EaveVariant.None)
        {
            Block block = game.GetBlockType($"vsroofing:autoroof-{type}-{side}");
            var pos = new BlockPos(x, y, z);
            // The eave variant is passed on the placed item stack's attributes under
            // sideEaveVariant, with None when a test does not give one.
            game.BlockAccessor.SetBlock(block.Id, pos, new ItemStack(block) { Attributes = { ["sideEaveVariant"] = eave } });
            return game.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
        }

        /// <summary>
        /// Reading Value on a null info throws, so a piece that computed no shape fails the test
        /// here rather than comparing as empty.
        /// </summary>
        static (int, AutoSlopePlacement) Shape(AutoSlopeInfo? info) => (info.Value.Slope, info.Value.Placement);

        [Fact]
        public void StartRegistersTheClassesAndLoadsEveryVariant()
        {
            var blocks = game.BlockTypes.OfType<AutoRoofBlock>().ToList();
            // The mod's JSON yields 12 auto-roof block variants, each one carrying its side in the
            // variant map.
            Assert.Equal(12, blocks.Count);
            Assert.Equal("east", game.GetBlockType("vsroofing:autoroof-ridge-east").Variant["side"]);
            Assert.IsType<AutoRoofEntity>(Place("standard", "north", 0, 0, 0));
        }

        [Fact]
        public void StandardSlopeTakesItsLayerFromItsNeighboursAndRefreshesThem()
        {
            var lower = Place("standard", "east", 0, 0, 0);
            // A lone slope is layer 3, Middle. Once a second east slope sits beside it at x = 1,
            // both become layer 2, as Lower and Upper.
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(lower.Info));
            var upper = Place("standard", "east", 1, 0, 0);
            var settled = ((2, AutoSlopePlacement.Lower), (2, AutoSlopePlacement.Upper));
            Assert.Equal(settled, (Shape(lower.Info), Shape(upper.Info)));
            // Placing the upper piece first, at z = 40, ends in the same pair, so the result does
            // not depend on order.
            var upperFirst = Place("standard", "east", 1, 0, 40);
            Assert.Equal(settled, (Shape(Place("standard", "east", 0, 0, 40).Info), Shape(upperFirst.Info)));

            // Setting block 0 removes the upper piece, and the lower one falls back to a lone 3,
            // Middle.
            game.BlockAccessor.SetBlock(0, upper.Pos);
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(lower.Info));

            // Stacking raises the layer count: two high gives 4, and three high gives 5 as Lower,
            // Middle and Upper from bottom to top.
            var middle = Place("standard", "east", 0, 1, 0);
            Assert.Equal((4, AutoSlopePlacement.Lower), Shape(lower.Info));
            var top = Place("standard", "east", 0, 2, 0);
            Assert.Equal(new[] { (5, AutoSlopePlacement.Lower), (5, AutoSlopePlacement.Middle), (5, AutoSlopePlacement.Upper) },
                new[] { lower, middle, top }.Select(p => Shape(p.Info)));

            var corner = Place("standard", "east", 0, 0, 10);
            // A north slope to the east of an east slope turns it into an outer corner facing
            // north.
            Place("standard", "north", 1, 0, 10);
            Assert.Equal(AutoSlopeCornerType.Outer, corner.RoofCornerType);
            Assert.Equal("north", corner.CornerInfo.Value.Direction);
        }

        [Fact]
        public void EaveFollowsTheSlopeAboveOrFormsAnOuterCorner()
        {
            Place("standard", "east", 10, 1, 0);
            // The eave sits one west and one below the east slope, and takes the lone slope's 3,
            // Middle.
            var eave = Place("eave", "east", 9, 0, 0);
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(eave.Info));

            var alone = Place("eave", "east", 9, 0, 5);
            // Two eaves meeting, east-facing then north-facing to its east, make an outer corner
            // just as slopes do.
            Place("eave", "north", 10, 0, 5);
            Assert.Equal(AutoSlopeCornerType.Outer, alone.RoofCornerType);
            Assert.Equal("north", alone.CornerInfo.Value.Direction);
        }

        [Fact]
        public void InnerCornersComeFromAPerpendicularSlopeOrRidgeBelowTheSide()
        {
            var inner = Place("standard", "east", 0, 0, 20);
            // A north slope to the west gives an inner corner. A west ridge there gives an inner
            // ridge corner instead, whose left and right halves face north and south.
            Place("standard", "north", -1, 0, 20);
            Assert.Equal((AutoSlopeCornerType.Inner, "north"), (inner.RoofCornerType, inner.CornerInfo.Value.Direction));

            var innerRidge = Place("standard", "east", 0, 0, 30);
            Place("ridge", "west", -1, 0, 30);
            Assert.Equal(AutoSlopeCornerType.InnerRidge, innerRidge.RoofCornerType);
            var (left, right) = innerRidge.RidgeCornerInfo.Value;
            Assert.Equal(("north", "south"), (left.Value.Direction, right.Value.Direction));
        }

        [Fact]
        public void RidgeTakesEachFacesSlopeFromThePiecesMeetingIt()
        {
            Place("standard", "east", 10, 1, 0);
            Place("standard", "west", 12, 0, 0);
            var ridge = Place("ridge", "north", 11, 1, 0);
            // The ridge's west face takes 2, Upper from the east slope level with it. Its east
            // face takes 3, Middle from the west slope one below, and the unmet north face stays
            // null.
            Assert.Equal((2, AutoSlopePlacement.Upper), Shape(ridge.RidgeInfo[BlockFacing.WEST.Index]));
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(ridge.RidgeInfo[BlockFacing.EAST.Index]));
            Assert.Null(ridge.RidgeInfo[BlockFacing.NORTH.Index]);

            var lone = Place("ridge", "north", 30, 0, 0);
            // With nothing around it, a ridge gives both sloped faces a lone 3, Middle and leaves
            // the others null.
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(lone.RidgeInfo[BlockFacing.EAST.Index]));
            Assert.Equal((3, AutoSlopePlacement.Middle), Shape(lone.RidgeInfo[BlockFacing.WEST.Index]));
            Assert.Null(lone.RidgeInfo[BlockFacing.SOUTH.Index]);

            Place("standard", "east", 20, 0, 0);
            Place("standard", "east", 20, 2, 0);
            // The column at x = 20 is placed out of order (0, 2, then 1) and still counts as three
            // high. A ridge above and east of its top gets 5, Lower on its west face, and a second
            // ridge stacked on that gets 5, Middle.
            Place("standard", "east", 20, 1, 0);
            var onTop = Place("ridge", "north", 21, 3, 0);
            Assert.Equal((5, AutoSlopePlacement.Lower), Shape(onTop.RidgeInfo[BlockFacing.WEST.Index]));
            var stacked = Place("ridge", "north", 21, 4, 0);
            Assert.Equal((5, AutoSlopePlacement.Middle), Shape(stacked.RidgeInfo[BlockFacing.WEST.Index]));
        }

        [Fact]
        public void MeshMergesTheBeamsWithTheCoveringMovedByTheVariantsOffsetAndTheSidesTranslation()
        {
            var slope = Place("standard", "east", 0, 0, 0);
            var mesh = game.Tesselate(slope.Pos);
            // Beams are checked only after tesselating the position. An east slope alone gets five
            // named beams.
            Assert.Equal(new[] { "left", "right", "top", "leftedge", "rightedge" }, slope.Beams["wood"].Select(b => b.Name));
            // The vertex count is written as 6 * 8. Index 5 * 8 * 3 in xyz, at three floats per
            // vertex, is the first vertex after five groups of 8. It is expected at (0.0625,
            // 0.0625, 0).
            Assert.Equal(6 * 8, mesh.VerticesCount);
            Assert.Equal(new[] { 0.0625f, 0.0625f, 0f }, mesh.xyz.Skip(5 * 8 * 3).Take(3));

            // A west slope with a left eave variant beside the ridge adds a "left" beam after the
            // ridge's own.
            Place("standard", "west", 2, 0, 5, EaveVariant.Left);
            var ridge = Place("ridge", "north", 1, 1, 5);
            game.Tesselate(ridge.Pos);
            Assert.Equal(new[] { "ridge", "left" }, ridge.Beams["wood"].Select(b => b.Name));
        }
    }
}
