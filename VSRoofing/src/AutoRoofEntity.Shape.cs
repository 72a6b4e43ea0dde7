using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VSRoofing;

/// <summary>A roof piece's worked-out shape, what it is made of, and its mesh.</summary>
public partial class AutoRoofEntity
{
    /// <summary>Standard, ridge or eave: the placed block's "type" variant.</summary>
    public AutoRoofType RoofType => Enum.Parse<AutoRoofType>(Block.Variant["type"], true);
    public AutoRoofBlock RoofBlock => Block as AutoRoofBlock;

    public AutoSlopeInfo Info { get; private set; } = new() { Slope = 3, Placement = AutoSlopePlacement.Middle };
    public AutoSlopeCornerType RoofCornerType { get; private set; }
    public AutoSlopeCornerInfo? CornerInfo { get; private set; }
    public (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)? RidgeCornerInfo { get; private set; }
    /// <summary>A ridge's slope on each horizontal face, by face index.</summary>
    public AutoSlopeInfo?[] RidgeInfo { get; private set; } = new AutoSlopeInfo?[4];
    public Dictionary<string, Beam[]> Beams { get; private set; }

    /// <summary>Roof materials, frame, snow cover and eave end come from the stack the piece is placed with.</summary>
    public string[] Materials { get; set; }
    public string Frame { get; set; }
    public int SnowCovered { get; set; }
    public EaveVariant SideEaveVariant { get; set; }

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        if (byItemStack != null) FromTreeAttributes(byItemStack.Attributes, Api.World);
        Frame ??= RoofBlock.FrameVariants.Keys.First();
        ReconfigureEntity(rebuildMesh: true);
        UpdateNeighbourEntities();
    }

    public override void OnBlockRemoved() => UpdateNeighbourEntities();

    public override void FromTreeAttributes(TreeAttribute tree, IWorldAccessor worldForResolving)
    {
        Materials = tree.GetValueOrDefault("materials") as string[] ?? Materials;
        Frame = tree.GetValueOrDefault("frame") as string ?? Frame;
        SnowCovered = tree.GetValueOrDefault("snowCovered") as int? ?? SnowCovered;
        SideEaveVariant = tree.GetValueOrDefault("sideEaveVariant") as EaveVariant? ?? SideEaveVariant;
    }

    /// <summary>
    /// Works out this piece's shape from its neighbours by the rule of its roof type, and stores it.
    /// A changed shape refreshes the neighbours in turn, so the roof settles whatever the build order.
    /// </summary>
    public void ReconfigureEntity(bool rebuildMesh)
    {
        var (before, ridgeBefore) = ((Info, RoofCornerType, CornerInfo), RidgeInfo);
        switch (RoofType)
        {
            case AutoRoofType.Standard:
                (Info, RoofCornerType, var corners) = CalculateStandardSlopeInfo();
                CornerInfo = corners.cornerInfo1;
                RidgeCornerInfo = corners;
                break;
            case AutoRoofType.Eave:
                (Info, RoofCornerType, CornerInfo) = CalculateEaveSlopeInfo();
                break;
            case AutoRoofType.Ridge:
                RidgeInfo = CalculateRidgeSlopeInfo().info;
                break;
        }
        MarkDirty(rebuildMesh);
        if (!before.Equals((Info, RoofCornerType, CornerInfo)) || !ridgeBefore.SequenceEqual(RidgeInfo))
            UpdateNeighbourEntities();
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        mesher.AddMeshData(GenerateRoofMesh(tesselator));
        return true;
    }

    /// <summary>
    /// The frame's beams, all of the frame's material: a ridge's own beam and the eave end of
    /// each slope meeting it, else the beams and edges that CalculateRoofInfo shows.
    /// </summary>
    private Dictionary<string, Beam[]> GenerateBeams()
    {
        var beams = new List<Beam>();
        if (RoofType == AutoRoofType.Ridge)
        {
            beams.Add(new Beam("ridge"));
            foreach (EaveVariant eave in CalculateRidgeRoofInfo())
                if (eave != EaveVariant.None) beams.Add(new Beam(eave == EaveVariant.Left ? "left" : "right"));
        }
        else
        {
            AutoRoofInfo info = CalculateRoofInfo();
            if (info.LeftBeam) beams.Add(new Beam("left"));
            if (info.RightBeam) beams.Add(new Beam("right"));
            if (info.TopBeam) beams.Add(new Beam("top"));
            if (info.CornerRightBeam) beams.Add(new Beam("cornerright"));
            if (info.LeftEdge) beams.Add(new Beam("leftedge"));
            if (info.RightEdge) beams.Add(new Beam("rightedge"));
        }
        return new() { [Frame] = beams.ToArray() };
    }

    private MeshData GenerateBeamMesh(ITesselatorAPI tesselator, JsonObject frameVariant, string material, Beam beam, int index, int snowCovered)
        => tesselator.TesselateShape((string)frameVariant[beam.Name]);

    private MeshData GenerateMainMeshData(ITesselatorAPI tesselator)
        => tesselator.TesselateShape(RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Base);
}
