/*
 * Works out how an auto-roof block should be shaped from the roof blocks around it, and asks those
 * neighbours to reconfigure when it changes. There is one Calculate method per RoofType. Standard
 * returns one slope plus up to two corner entries, Eave returns one slope and one corner, and
 * Ridge returns a slope and a corner pair for each of four faces, indexed by BlockFacing index.
 * All of them read neighbours mainly through GetMatchingAutoSlopeInfo, which compares a
 * neighbour's "side" variant and stored corner direction with this block's side.
 * UpdateNeighbourEntities passes rebuildMesh false to every neighbour it reaches.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using static Vintagestory.API.Util.ColorUtil;

namespace VSRoofing;

public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
{
    /// <summary>
    /// Calls ReconfigureEntity on each AutoRoofEntity whose shape may depend on this one, and which
    /// cells it visits depends on RoofType. Empty cells and other entity types are skipped by the
    /// null-conditional calls, and nothing runs if Api is null.
    /// </summary>
    private void UpdateNeighbourEntities()
    {
        switch (RoofType)
        {
            case AutoRoofType.Standard:
                // Standard pieces visit all six faces, up and down included.
                for (int i = 0; i < 6; i++)
                {
                    BlockPos blockPos = Pos.AddCopy(BlockFacing.ALLFACES[i]);

                    Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockPos)?
                        .ReconfigureEntity(rebuildMesh: false);
                }

                // placed directly on one side of the hit face
                BlockPos downPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite).AddCopy(BlockFacing.DOWN);
                // The six-face loop misses diagonals, so the cell one step against the side
                // direction and one level down is visited explicitly.
                Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(downPos)?
                        .ReconfigureEntity(rebuildMesh: false);
                
                // placed directly on one side of direct corner
                if (RoofCornerType == AutoSlopeCornerType.Outer)
                {
                    // Only outer corners also reach the diagonal below, taken against the corner's
                    // own direction instead of the block's side.
                    BlockPos downCornerPos = Pos.AddCopy(BlockFacing.FromCode(CornerInfo?.Direction).Opposite).AddCopy(BlockFacing.DOWN);
                    Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(downCornerPos)?
                            .ReconfigureEntity(rebuildMesh: false);


                }
                
                // placed directly above the hit face
                BlockPos upPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])).AddCopy(BlockFacing.UP);
                // This is the diagonal one step toward the side and one level up, mirroring
                // downPos.
                Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(upPos)?
                        .ReconfigureEntity(rebuildMesh: false);
                break;

            case AutoRoofType.Ridge:

                // Ridge and Eave pieces use only the first four ALLFACES entries. These are the
                // same indices that CalculateRidgeSlopeInfo uses for its four-entry arrays and
                // that GetCW().Index selects.
                for (int i = 0; i < 4; i++)
                {
                    BlockPos blockPos = Pos.AddCopy(BlockFacing.ALLFACES[i]);

                    Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockPos)?
                        .ReconfigureEntity(rebuildMesh: false);

                    // Ridges also refresh the cell one level below each neighbour, the same cells
                    // CalculateRidgeSlopeInfo reads through ridgeBetweenDown.
                    blockPos = Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN);

                    Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockPos)?
                        .ReconfigureEntity(rebuildMesh: false);
                }

                break;

            case AutoRoofType.Eave:

                // Eaves refresh only their four same-level neighbours.
                for (int i = 0; i < 4; i++)
                {
                    BlockPos blockPos = Pos.AddCopy(BlockFacing.ALLFACES[i]);

                    Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockPos)?
                        .ReconfigureEntity(rebuildMesh: false);
                }

                break;
        }
    }

    /// <summary>
    /// Picks slope and placement for a Standard piece by testing neighbours in a fixed priority.
    /// The order is: pieces both ahead and behind, then only ahead, then an outer corner ahead,
    /// then only behind, then vertical stacking limited by GetMaxSlope, and finally inner corners.
    /// "Ahead" is Pos plus the "side" face and "behind" is the opposite cell. The default is Slope
    /// 3, Middle, with no corner.
    /// </summary>
    protected (AutoSlopeInfo info,
        AutoSlopeCornerType cornerType,
        (AutoSlopeCornerInfo? cornerInfo1, AutoSlopeCornerInfo? cornerInfo2) cornerInfo) CalculateStandardSlopeInfo()
    {
        AutoSlopeInfo info = new() { Slope = 3, Placement = AutoSlopePlacement.Middle };
        AutoSlopeCornerType cornerType = AutoSlopeCornerType.None;
        (AutoSlopeCornerInfo? x, AutoSlopeCornerInfo? y) cornerInfo = (null, null);

        // The ahead neighbour can match through its corner only if that corner is Outer, and the
        // behind neighbour only if its corner is Inner, because of the CornerMatch flag passed to
        // each.
        AutoSlopeInfo? upFromSide = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])), CornerMatch.Outer);
        (AutoSlopeInfo? info, string direction) perpUpFromSide = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])));

        AutoSlopeInfo? downFromSide = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), CornerMatch.Inner);
        (AutoSlopeInfo? info, string direction) perpDownFromSide = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), AutoRoofType.Standard);
        (AutoSlopeCornerInfo? info1, AutoSlopeCornerInfo? info2) perpRidgeDownFromSide = GetMatchingRidgeAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), Block.Variant["side"]);

        // The neighbours straight above and below matter only in the GetMaxSlope branches.
        AutoSlopeInfo? upFromPos = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP));
        AutoSlopeInfo? downFromPos = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.DOWN));

        // The clockwise and counter-clockwise neighbours are used only to confirm an outer corner.
        AutoSlopeInfo? upFromCW = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW()));
        AutoSlopeInfo? upFromCCW = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW()));

        /// Both in front
        if (upFromSide is not null && downFromSide is not null)
        {
            // Can only be a middle two layered
            info.Slope = 1;
            info.Placement = AutoSlopePlacement.Middle;

            (cornerType, cornerInfo) = GetAutoSlopeInnerCornerInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite));
            // Corner data here comes from the piece behind, not from the perpendicular lookups
            // made above.
            return (info, cornerType, cornerInfo);
        }

        /// Either of them are in front
        if (upFromSide is not null)
        {
            // Can only be either upper or middle two layered.
            info.Slope = (upFromSide?.Placement == AutoSlopePlacement.Middle ? 1 : 2);
            // Example: a Middle piece ahead gives Slope 1, Lower; an Upper or Lower piece ahead
            // gives Slope 2, Lower.
            info.Placement = AutoSlopePlacement.Lower;

            // Inner corners matching
            if (perpDownFromSide.info is not null)
            {
                cornerType = AutoSlopeCornerType.Inner;

                cornerInfo.x = new AutoSlopeCornerInfo()
                {
                    Slope = perpDownFromSide.info?.Slope ?? 3,
                    Placement = perpDownFromSide.info?.Placement ?? AutoSlopePlacement.Middle,
                    Direction = perpDownFromSide.direction
                };
            }
            else if (perpRidgeDownFromSide.info1 is not null || perpRidgeDownFromSide.info2 is not null)
            {
                cornerType = AutoSlopeCornerType.InnerRidge;
                // InnerRidge keeps both ridge corner entries, and either one may be null.
                cornerInfo.x = perpRidgeDownFromSide.info1;
                cornerInfo.y = perpRidgeDownFromSide.info2;
            }

            return (info, cornerType, cornerInfo);
        }

        // OUTER CORNER MATCH CHECK
        if (perpUpFromSide.info is not null)
        {
            // The outer corner holds only if the neighbour on the other side is empty of a match.
            // A corner pointing in the CW direction checks the CCW neighbour, and any other
            // direction checks the CW neighbour. If that neighbour matches, the downFromSide
            // branch is also skipped, because it is the else of this if, and control goes on to
            // the GetMaxSlope checks.
            if ((perpUpFromSide.direction == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code ? upFromCCW : upFromCW) is null)
            {
                // An outer corner copies the perpendicular piece's slope both as its own Info and
                // as its corner, and returns with the second corner entry null.
                info = perpUpFromSide.info ?? new AutoSlopeInfo { Slope = 3, Placement = AutoSlopePlacement.Middle };
                cornerType = AutoSlopeCornerType.Outer;

                cornerInfo.x = new AutoSlopeCornerInfo()
                {
                    Slope = perpUpFromSide.info?.Slope ?? 3,
                    Placement = perpUpFromSide.info?.Placement ?? AutoSlopePlacement.Middle,
                    Direction = perpUpFromSide.direction
                };

                return (info, cornerType, (cornerInfo.x, null));
            }
        }
        
        // At the bottom, with only above blocks for support.
        // So can only be middle or upper two layered
        else if (downFromSide is not null)
        {
            // Example: a Middle piece behind gives Slope 1, Upper; any other placement gives Slope
            // 2, Upper.
            info.Slope = (downFromSide?.Placement == AutoSlopePlacement.Middle ? 1 : 2); 
            info.Placement = AutoSlopePlacement.Upper;

            (cornerType, cornerInfo) = GetAutoSlopeInnerCornerInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite));
            return (info, cornerType, cornerInfo);
        }

        // A max slope above 4 allows the three-layer values 4 and 5, and one above 3 allows only
        // 4; otherwise Slope 3 stays. These branches only adjust info and then fall through to the
        // corner checks.
        if (GetMaxSlope() > 4)
        {
            // At the start or end, any object above or below.
            // So can only be three layered of differing placements
            if (upFromPos is not null && downFromPos is not null)
            {
                info.Slope = 5;
                info.Placement = AutoSlopePlacement.Middle;
            }
            else if (upFromPos is not null)
            {
                // Example: a Middle piece above gives Slope 5, Lower; any other placement gives
                // Slope 4, Lower.
                info.Slope = (upFromPos?.Placement == AutoSlopePlacement.Middle ? 5 : 4);
                info.Placement = AutoSlopePlacement.Lower;
            }
            else if (downFromPos is not null)
            {
                info.Slope = (downFromPos?.Placement == AutoSlopePlacement.Middle ? 5 : 4);
                info.Placement = AutoSlopePlacement.Upper;
            }
        }
        else if (GetMaxSlope() > 3)
        {
            // At the start or end, any object above or below.
            // So can only be two layered of differing placements
            if (upFromPos is not null)
            {
                info.Slope = 4;
                info.Placement = AutoSlopePlacement.Lower;
            }
            else if (downFromPos is not null)
            {
                info.Slope = 4;
                info.Placement = AutoSlopePlacement.Upper;
            }
        }

        // Inner corners matching
        if (perpDownFromSide.info is not null)
        {
            // Every path that did not return earlier ends here, and these checks repeat those of
            // the ahead-only case.
            cornerType = AutoSlopeCornerType.Inner;

            cornerInfo.x = new AutoSlopeCornerInfo()
            {
                Slope = perpDownFromSide.info?.Slope ?? 3,
                Placement = perpDownFromSide.info?.Placement ?? AutoSlopePlacement.Middle,
                Direction = perpDownFromSide.direction
            };
        }
        else if (perpRidgeDownFromSide.info1 is not null || perpRidgeDownFromSide.info2 is not null)
        {
            cornerType = AutoSlopeCornerType.InnerRidge;
            cornerInfo.x = perpRidgeDownFromSide.info1;
            cornerInfo.y = perpRidgeDownFromSide.info2;
        }

        return (info, cornerType, cornerInfo);
    }

    /// <summary>
    /// Shapes an Eave piece from the roof piece one level up and one step toward its side. With
    /// that match it takes the piece's Slope and may add an inner corner from the raised clockwise
    /// cell or, failing that, the counter-clockwise one. Without it, a perpendicular Eave ahead
    /// makes this an outer corner. The default is Slope 3, Middle, with no corner.
    /// </summary>
    protected (AutoSlopeInfo info, AutoSlopeCornerType cornerType, AutoSlopeCornerInfo? cornerInfo) CalculateEaveSlopeInfo()
    {
        AutoSlopeInfo info = new() { Slope = 3, Placement = AutoSlopePlacement.Middle };
        AutoSlopeCornerInfo? cornerInfo = null;
        AutoSlopeCornerType cornerType = AutoSlopeCornerType.None;

        AutoSlopeInfo? centerMatchInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"])));
        (AutoSlopeInfo? info, string direction) outerCornerInfo = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])), AutoRoofType.Eave);

        AutoSlopeInfo? innerCWMatchInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW()), BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code, CornerMatch.All, matchRidge: true);
        AutoSlopeInfo? innerCCWMatchInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW()), BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code, CornerMatch.All, matchRidge: true);

        if (centerMatchInfo is not null)
        {
            info.Slope = centerMatchInfo?.Slope ?? 3;
            // Middle stays Middle and any other placement becomes Upper, so this branch never
            // reports Lower.
            info.Placement = (centerMatchInfo?.Placement == AutoSlopePlacement.Middle) ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper;

            // Clockwise is checked first, so when both sides match only the clockwise inner corner
            // is recorded.
            if (innerCWMatchInfo is not null)
            {
                AutoSlopeInfo innerCWInfo = innerCWMatchInfo.Value;
                cornerType = AutoSlopeCornerType.Inner;
                cornerInfo = new AutoSlopeCornerInfo()
                {
                    Slope = innerCWInfo.Slope,
                    Placement = (innerCWInfo.Placement == AutoSlopePlacement.Middle) ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                    Direction = BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code
                };
            }
            else if (innerCCWMatchInfo is not null)
            {
                AutoSlopeInfo innerCCWInfo = innerCCWMatchInfo.Value;
                cornerType = AutoSlopeCornerType.Inner;
                cornerInfo = new AutoSlopeCornerInfo()
                {
                    Slope = innerCCWInfo.Slope,
                    Placement = (innerCCWInfo.Placement == AutoSlopePlacement.Middle) ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                    Direction = BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code
                };
            }
        }
        else if (outerCornerInfo.info is not null)
        {
            // The corner repeats the adopted slope and placement and differs only by carrying the
            // perpendicular direction.
            info = outerCornerInfo.info.Value;
            cornerType = AutoSlopeCornerType.Outer;
            cornerInfo = new AutoSlopeCornerInfo()
            {
                Slope = info.Slope,
                Placement = info.Placement,
                Direction = outerCornerInfo.direction,
            };
        }

        return (info, cornerType, cornerInfo);
    }

    /// <summary>
    /// Returns a slope and a corner pair for each of the four faces, with null meaning nothing
    /// joins on that face. A ridge sitting on a ridge that has any Slope 5 face copies only those
    /// faces and stops. Otherwise each face is filled from a same-level neighbour, else from one a
    /// level lower, else from ridge corners. A ridge with nothing around it falls back to its own
    /// Info beside its side.
    /// </summary>
    protected (AutoSlopeInfo?[] info, (AutoSlopeCornerInfo? x, AutoSlopeCornerInfo? y)[] cornerInfo) CalculateRidgeSlopeInfo()
    {
        AutoSlopeInfo?[] info = new AutoSlopeInfo?[4];
        (AutoSlopeCornerInfo? x, AutoSlopeCornerInfo? y)[] cornerInfo = new (AutoSlopeCornerInfo? x, AutoSlopeCornerInfo? y)[4];

        // Only the entity directly below can trigger the stacked-ridge shortcut.
        AutoRoofEntity aroundEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.DOWN));

        if (aroundEntity?.RoofType == AutoRoofType.Ridge)
        {
            bool isCenter = false;

            for (int i = 0; i < info.Length; i++)
            {
                if (aroundEntity.RidgeInfo[i]?.Slope == 5)
                {
                    AutoSlopeInfo ridgeInfo = aroundEntity.RidgeInfo[i].Value;
                    isCenter = true;

                    // Slope stays 5 while placement is forced to Middle. Faces without Slope 5
                    // stay null, and no corners are set on this return.
                    ridgeInfo.Placement = AutoSlopePlacement.Middle;
                    info[i] = ridgeInfo;
                }
            }
            if (isCenter)
                return (info, cornerInfo);
        }

        for (int i = 0; i < 4; i++)
        {
            // Each face is checked at the same level and one level down, passing the code of the
            // face that points back toward this ridge.
            AutoSlopeInfo? ridgeBetweenUp = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, matchRidge: false);
            AutoSlopeInfo? ridgeBetweenDown = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, matchRidge: false);

            if (ridgeBetweenUp is not null)
            {
                AutoSlopeInfo ridgeInfo = ridgeBetweenUp.Value;
                // Example: a Middle slope beside the ridge gives Slope 1, Upper; any other
                // placement gives Slope 2, Upper.
                info[i] = new AutoSlopeInfo()
                {
                    Slope = (ridgeInfo.Placement == AutoSlopePlacement.Middle) ? 1 : 2,
                    Placement = AutoSlopePlacement.Upper
                }; 
            }
            else if (ridgeBetweenDown is not null)
            {
                AutoSlopeInfo ridgeInfo = ridgeBetweenDown.Value;

                // A slope one level down keeps its Slope, and only Slope 3 becomes Middle; every
                // other value becomes Lower.
                info[i] = new AutoSlopeInfo()
                {
                    Slope = ridgeInfo.Slope,
                    Placement = (ridgeInfo.Slope == 3) ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower
                };
            }
            // Do Corners afterwards
            else
            {
                (AutoSlopeCornerInfo? cornerInfo1, AutoSlopeCornerInfo? cornerInfo2) ridgeCorners = GetMatchingRidgeAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Code);
                // Ridge corners are looked up only for faces with no direct slope.
                cornerInfo[i] = (ridgeCorners.cornerInfo1, ridgeCorners.cornerInfo2);
            }
        }

        // Fix for solo ridge pieces
        {
            // allInfoIsNull stays true only when every slope entry and every corner pair is empty.
            bool allInfoIsNull = true;
            foreach (AutoSlopeInfo? infoSlope in info)
            {
                if (infoSlope is not null)
                {
                    allInfoIsNull = false;
                    break;
                }
            }
            if (allInfoIsNull)
                foreach ((AutoSlopeCornerInfo? cornerInfo1, AutoSlopeCornerInfo? cornerInfo2) in cornerInfo)
                    if (cornerInfo1 is not null || cornerInfo2 is not null)
                    {
                        allInfoIsNull = false;
                        break;
                    }
            if (allInfoIsNull)
            {
                // The lone ridge uses its own Info on the faces clockwise and counter-clockwise of
                // its side, while the other two faces stay null.
                info[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
                info[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
            }
        }

        return (info, cornerInfo);
    }
    
    /// <summary>
    /// Returns the slope a neighbour at pos presents toward this block's side. Null comes back in
    /// four cases: an empty cell or another entity type, a Standard piece whose side and corner
    /// direction both differ from ours, a corner that the cornerMatch value rejects, or a ridge
    /// when matchRidge is false. A neighbour with the same side returns its own Info whatever its
    /// RoofType.
    /// </summary>
    protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true)
    {
        AutoRoofEntity? blockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);

        // Early rejection applies only to Standard neighbours; Eave and Ridge pieces with a
        // different side go on to the checks below.
        if (blockEntity != null && blockEntity.RoofType == AutoRoofType.Standard && (
                (blockEntity?.Block.Variant["side"] != Block.Variant["side"]) &&
                (blockEntity?.CornerInfo?.Direction != Block.Variant["side"])))
        {
            return null;
        }

        if (blockEntity?.Block.Variant["side"] == Block.Variant["side"])
        {
            return blockEntity.Info;
        }
        else if (blockEntity?.CornerInfo?.Direction == Block.Variant["side"])
        {
            // All is tested by equality and accepts any corner type. The other values are tested
            // as flags, and each also needs the neighbour's RoofCornerType to agree.
            if (cornerMatch == CornerMatch.All) // Should only match this if in a preferential setting
            {
                var cInfo = blockEntity.CornerInfo.Value;
                AutoSlopeInfo info = new()
                {
                    Slope = cInfo.Slope,
                    Placement = cInfo.Placement
                };
                return info;
            }
            else if ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && blockEntity?.RoofCornerType == AutoSlopeCornerType.Outer)
            {
                AutoSlopeCornerInfo cInfo = blockEntity.CornerInfo.Value;
                AutoSlopeInfo info = new()
                {
                    Slope = cInfo.Slope,
                    Placement = cInfo.Placement
                };
                return info;
            }
            else if ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && blockEntity?.RoofCornerType == AutoSlopeCornerType.Inner)
            {
                AutoSlopeCornerInfo cInfo = blockEntity.CornerInfo.Value;
                AutoSlopeInfo info = new()
                {
                    Slope = cInfo.Slope,
                    Placement = cInfo.Placement
                };
                return info;
            }
            else if ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge  && blockEntity?.RoofCornerType == AutoSlopeCornerType.InnerRidge)
            {
                AutoSlopeCornerInfo cInfo = blockEntity.CornerInfo.Value;
                AutoSlopeInfo info = new()
                {
                    Slope = cInfo.Slope,
                    Placement = cInfo.Placement
                };
                return info;
            }
        }
        else if (matchRidge && blockEntity?.RoofType == AutoRoofType.Ridge)
        {
            // A ridge answers with its RidgeInfo entry at the index of the face opposite this
            // block's side, and that entry may itself be null.
            return blockEntity.RidgeInfo[BlockFacing.FromCode(Block.Variant["side"]).Opposite.Index];
        }

        // This is also reached when the corner direction matches but no flag in cornerMatch fits
        // the neighbour's corner type.
        return null;
    }
}
