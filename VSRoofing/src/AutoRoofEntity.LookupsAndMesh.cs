/*
 * Looks up neighbouring auto-roof block entities, reads their slope, corner and ridge data, and
 * builds the beam flags and mesh for this roof block. The lookup helpers read a neighbour's block
 * entity at a given position and match it against a facing code. CalculateRoofInfo and
 * CalculateRidgeRoofInfo combine those lookups into per-side beam and eave flags. GenerateRoofMesh
 * merges the frame beams, which GenerateFrameMeshData produces while refreshing the shared Beams
 * field, with the translated shell mesh.
 */
using System;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        /// <summary>
        /// Returns slope data from the roof at pos when it points toward direction. A standard roof
        /// matches on its own side, or on its corner direction if its corner type is allowed by
        /// cornerMatch (All accepts any). A ridge matches only when matchRidge is set. Corner
        /// matches return a new info carrying only Slope and Placement.
        /// </summary>
        protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, string direction, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true)
        {
            var perpendicular = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            // A standard roof whose side differs and whose corner does not qualify falls through
            // to the ridge branch, which then fails on RoofType, so the result is null.
            if (perpendicular != null && perpendicular.RoofType == AutoRoofType.Standard &&
                (perpendicular.Block.Variant["side"] == direction ||
                (perpendicular.CornerInfo?.Direction == direction && (
                    cornerMatch == CornerMatch.All ||
                    ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && perpendicular.RoofCornerType == AutoSlopeCornerType.Outer) ||
                    ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && perpendicular.RoofCornerType == AutoSlopeCornerType.Inner) ||
                    ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge && perpendicular.RoofCornerType == AutoSlopeCornerType.InnerRidge)
                ))))
            {
                if (perpendicular.Block.Variant["side"] == direction)
                    return perpendicular.Info;
                else if (perpendicular.CornerInfo?.Direction == direction)
                {
                    AutoSlopeCornerInfo tempCornerInfo = perpendicular.CornerInfo.Value;
                    return new AutoSlopeInfo()
                    {
                        Slope = tempCornerInfo.Slope,
                        Placement = tempCornerInfo.Placement,
                    };
                }
            }
            else if (matchRidge && perpendicular != null && perpendicular.RoofType == AutoRoofType.Ridge)
            {
                // A ridge stores one entry per facing, read from the side facing back at the
                // caller; for direction "north" this reads the south entry, which may itself be
                // null.
                return perpendicular.RidgeInfo[BlockFacing.FromCode(direction).Opposite.Index];
            }
            return null;
        }

        /// <summary>
        /// Attempts to find a roof facing a perpendicular direction and returns its info and direction, otherwise returns null for both.
        /// </summary>
        protected (AutoSlopeInfo?, string) GetPerpendicularAutoSlopeInfo(BlockPos pos)
        {
            var perpendicular = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            // The neighbour counts only when its side is one quarter turn from this block's side,
            // either way; a missing neighbour gives null and fails both comparisons.
            if (perpendicular?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code || perpendicular?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code)
            {
                return (perpendicular?.Info, perpendicular?.Block.Variant["side"]);
            }
            return (null, null);
        }

        /// <summary>
        /// Attempts to find a roof of the specified roof type facing a perpendicular direction and returns its info and direction, otherwise returns null for both.
        /// </summary>
        protected (AutoSlopeInfo?, string) GetPerpendicularAutoSlopeInfo(BlockPos pos, AutoRoofType type)
        {
            var perpendicular = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            // A missing neighbour gives a null RoofType, which never equals type, so it returns
            // nulls here before any facing check.
            if (perpendicular?.RoofType != type)
            {
                return (null, null);
            }
            if (perpendicular?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code || perpendicular?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code)
            {
                return (perpendicular?.Info, perpendicular?.Block.Variant["side"]);
            }
            return (null, null);
        }

        /// <summary>
        /// Reports the corner type of the roof at pos with its corner data. Outer and Inner fill
        /// only the first slot from CornerInfo, InnerRidge returns the RidgeCornerInfo pair, and
        /// None or any other value returns two nulls.
        /// </summary>
        protected (AutoSlopeCornerType, (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)) GetAutoSlopeInnerCornerInfo(BlockPos pos)
        {
            if (Api == null)
            {
                return (AutoSlopeCornerType.None, (null, null));
            }
            // Only Api is checked for null; the entity at pos is read here and read again in each
            // branch.
            AutoSlopeCornerType thisAutoSlopeCornerType = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).RoofCornerType;
            switch (thisAutoSlopeCornerType)
            {
                case AutoSlopeCornerType.Outer:
                case AutoSlopeCornerType.Inner:
                    AutoSlopeCornerInfo? thisCornerInfo = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).CornerInfo;
                    return (thisAutoSlopeCornerType, (thisCornerInfo, null));
                case AutoSlopeCornerType.InnerRidge:
                    (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) thisRidgeCornerInfo = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).RidgeCornerInfo!.Value;
                    return (thisAutoSlopeCornerType, thisRidgeCornerInfo);
                case AutoSlopeCornerType.None:
                default:
                    return (thisAutoSlopeCornerType, (null, null));
            }
        }

        /// <summary>
        /// Turns a ridge at pos into two corner infos for the quarter turns on each side of
        /// direction. Because CW.Opposite is the CCW facing, each slot reads the ridge entry of one
        /// side facing and labels it with that same facing.
        /// </summary>
        protected (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) GetMatchingRidgeAutoSlopeInfo(BlockPos pos, string direction)
        {
            AutoRoofEntity? autoRoofEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);

            if (autoRoofEntity?.RoofType == AutoRoofType.Ridge)
            {
                // For direction "north", the CW slot reads the west entry labelled "west" and the
                // CCW slot reads the east entry labelled "east".
                BlockFacing thisBlockFacing = BlockFacing.FromCode(direction);
                AutoSlopeInfo? thisCWCornerInfo = autoRoofEntity.RidgeInfo[thisBlockFacing.GetCW().Opposite.Index];
                AutoSlopeInfo? thisCCWCornerInfo = autoRoofEntity.RidgeInfo[thisBlockFacing.GetCCW().Opposite.Index];
                AutoSlopeCornerInfo? thisPerpendicularCWCornerInfo = null;
                AutoSlopeCornerInfo? thisPerpendicularCCWCornerInfo = null;
                if (thisCWCornerInfo != null) thisPerpendicularCWCornerInfo = new AutoSlopeCornerInfo()
                {
                    Slope = thisCWCornerInfo.Value.Slope,
                    Placement = thisCWCornerInfo.Value.Placement,
                    Direction = thisBlockFacing.GetCCW().Code
                };
                if (thisCCWCornerInfo != null) thisPerpendicularCCWCornerInfo = new AutoSlopeCornerInfo()
                {
                    Slope = thisCCWCornerInfo.Value.Slope,
                    Placement = thisCCWCornerInfo.Value.Placement,
                    Direction = thisBlockFacing.GetCW().Code
                };
                return (thisPerpendicularCWCornerInfo, thisPerpendicularCCWCornerInfo);
            }
            // Positions without a ridge roof, or without an entity, give two nulls.
            return (null, null);

        }

        /// <summary>
        /// Derives beam and edge flags from the left, right, front and front-up neighbours,
        /// relative to this block's side.
        /// </summary>
        protected AutoRoofInfo CalculateRoofInfo()
        {
            AutoRoofInfo thisRoofInfo = new()
            {
                LeftBeam = true,
                RightBeam = false,
                TopBeam = false,
                CornerRightBeam = false,
                LeftEdge = false,
                RightEdge = false
            };
            BlockPos thisLeftPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW());
            BlockPos thisRightPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW());
            BlockPos thisFrontPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]));
            BlockPos thisFrontUpPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])).AddCopy(BlockFacing.UP);
            // These four lookups use the two-argument form with CornerMatch.All and give null when
            // no qualifying roof is found.
            AutoSlopeInfo? thisLeftSideSlopeInfo = GetMatchingAutoSlopeInfo(thisLeftPos, CornerMatch.All);
            AutoSlopeInfo? thisRightSideSlopeInfo = GetMatchingAutoSlopeInfo(thisRightPos, CornerMatch.All);
            AutoSlopeInfo? thisRightCorner = GetMatchingAutoSlopeInfo(thisFrontUpPos, CornerMatch.All);
            AutoSlopeInfo? thisLeftCorner = GetMatchingAutoSlopeInfo(thisFrontPos, CornerMatch.All);
            // Looks at the block in front for a roof whose direction points back at this block.
            AutoSlopeInfo? thisAboveLeftSlopeInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])), BlockFacing.FromCode(Block.Variant["side"]).Opposite.Code, CornerMatch.All);
            // A Right eave variant removes the left beam outright.
            if (SideEaveVariant == EaveVariant.Right)
            {
                thisRoofInfo.LeftBeam = false;
            }
            // A missing neighbour also counts as a mismatch here, since a null slope or placement
            // never equals this roof's values.
            if (thisRoofInfo.LeftBeam && (thisLeftSideSlopeInfo?.Slope != Info.Slope || thisLeftSideSlopeInfo?.Placement != Info.Placement))
            {
                thisRoofInfo.LeftBeam = SideEaveVariant != EaveVariant.Right;
            }
            // The right beam is set when the right neighbour is missing or differs in slope or
            // placement, unless the eave variant is Left.
            if (thisRightSideSlopeInfo?.Slope != Info.Slope || thisRightSideSlopeInfo?.Placement != Info.Placement)
            {
                thisRoofInfo.RightBeam = SideEaveVariant != EaveVariant.Left;
            }
            // The top beam is drawn when nothing qualifying exists in front, in front and up, or
            // in front facing back.
            if (thisRightCorner == null && thisLeftCorner == null && thisAboveLeftSlopeInfo == null)
            {
                thisRoofInfo.TopBeam = true;
            }
            if (thisAboveLeftSlopeInfo != null && thisRightCorner == null)
            {
                // When only the facing-back roof in front exists, the top beam is kept for north
                // and east sides alone, so the shared boundary gets one beam from one of the two
                // blocks.
                if (Block.Variant["side"] == "north" || Block.Variant["side"] == "east")
                {
                    thisRoofInfo.TopBeam = true;
                }
            }
            // Edges are set only when a neighbour is absent, unlike beams, which also appear on a
            // slope or placement mismatch.
            thisRoofInfo.LeftEdge = (thisLeftSideSlopeInfo == null);
            thisRoofInfo.RightEdge = (thisRightSideSlopeInfo == null);
            if (RoofCornerType == AutoSlopeCornerType.Outer)
            {
                thisRoofInfo.CornerRightBeam = thisRightSideSlopeInfo == null;
            }
            return thisRoofInfo;
        }

        /// <summary>
        /// Builds one eave variant per horizontal face index 0 to 3 from ALLFACES, copied from an
        /// adjoining roof that points back at this ridge.
        /// </summary>
        protected EaveVariant[] CalculateRidgeRoofInfo()
        {
            EaveVariant[] thisRoofInfo = new EaveVariant[4];
            for (int i = 0; i < thisRoofInfo.Length; i++)
            {
                // Ridges are excluded by passing matchRidge as false, so ridges never feed each
                // other.
                AutoSlopeInfo? thisHorizontalSlopeInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);
                AutoSlopeInfo? thisDownRightSlopeInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);
                // A roof at the same height wins over one a block lower; faces with neither keep
                // the default EaveVariant.
                if (thisHorizontalSlopeInfo != null)
                {
                    AutoRoofEntity? thisHorizontalSlopeEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.ALLFACES[i]));
                    thisRoofInfo[i] = thisHorizontalSlopeEntity!.SideEaveVariant;
                } else if (thisDownRightSlopeInfo != null)
                {
                    AutoRoofEntity? thisDownRightSlopeEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN));
                    thisRoofInfo[i] = thisDownRightSlopeEntity!.SideEaveVariant;
                }
            }
            return thisRoofInfo;
        }

        /// <summary>
        /// Default maximum slope, which derived entities can override.
        /// </summary>
        protected virtual int GetMaxSlope()
        {
            return 5;
        }

        /// <summary>
        /// Combines frame beams and the shell into one mesh, and gives null when neither exists.
        /// </summary>
        private MeshData GenerateRoofMesh(ITesselatorAPI tesselator)
        {
            MeshData? thisReturnableMeshData = GenerateFrameMeshData(tesselator);
            MeshData? thisShellMeshData = GenerateMainMeshData(tesselator);
            if (thisShellMeshData != null)
            {
                // The variant's shape offset is applied first, and a zero-length offset skips the
                // translation.
                if (RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Offset.Length() != 0)
                {
                    thisShellMeshData.Translate(RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Offset);
                }
                // A side-specific translation follows, when the block defines one for this side.
                Vintagestory.API.MathTools.Vec3f? thisTranslation = RoofBlock.GetShapeTranslation(Block.Variant["side"]);
                if (thisTranslation != null)
                {
                    thisShellMeshData.Translate(thisTranslation);
                }
                if (thisReturnableMeshData != null)
                {
                    thisReturnableMeshData.AddMeshData(thisShellMeshData);
                    // The shell is disposed only after its data has been merged into the frame
                    // mesh; when no frame mesh exists, the shell itself is returned and stays
                    // live.
                    thisShellMeshData.Dispose();
                }
                else
                {
                    thisReturnableMeshData = thisShellMeshData;
                }
            }
            return thisReturnableMeshData;
        }

        private MeshData GenerateFrameMeshData(ITesselatorAPI tesselator)
        {
            MeshData? thisReturnableFrameMeshData = null;
            // Regenerates the Beams field on every mesh build, so anything that reads Beams sees
            // the layout from the most recent build.
            Beams = GenerateBeams();
            // SnowCovered is read once, so every beam in this pass uses the same snow state.
            int thisSnowCovered = SnowCovered;
            foreach (var (thisMaterial, thisBeams) in Beams)
            {
                for (int i = 0; i < thisBeams.Length; i++)
                {
                    // The index within the material's beam array is passed along with the beam, so
                    // each beam's mesh can depend on its position in that array.
                    MeshData thisBeamMesh = GenerateBeamMesh(tesselator, RoofBlock.FrameVariant(Frame), thisMaterial, thisBeams[i], i, thisSnowCovered);
                    if (thisReturnableFrameMeshData == null)
                    {
                        // The first beam mesh becomes the accumulator, and later meshes are
                        // appended to it.
                        thisReturnableFrameMeshData = thisBeamMesh;
                        continue;
                    }
                    thisReturnableFrameMeshData.AddMeshData(thisBeamMesh);
                }
            }
            // Null when Beams holds no beams at all.
            return thisReturnableFrameMeshData;
        }
    }
}
