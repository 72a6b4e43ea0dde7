using System;

namespace VSRoofing;

public enum AutoRoofType { Standard, Ridge, Eave }

public enum AutoSlopePlacement { Lower, Middle, Upper }

public enum AutoSlopeCornerType { None, Outer, Inner, InnerRidge }

/// <summary>Which corner kinds of a neighbour a lookup accepts.</summary>
[Flags]
public enum CornerMatch { Outer = 1, Inner = 2, InnerRidge = 4, All = Outer | Inner | InnerRidge }

/// <summary>Which end of a roof a piece closes; None for a piece between others.</summary>
public enum EaveVariant { None, Left, Right }

/// <summary>How steep a piece is (1-5) and which layer of the slope it is.</summary>
public struct AutoSlopeInfo
{
    public int Slope;
    public AutoSlopePlacement Placement;
}

/// <summary>The slope a corner continues, and the side it continues towards.</summary>
public struct AutoSlopeCornerInfo
{
    public int Slope;
    public AutoSlopePlacement Placement;
    public string Direction;
}

/// <summary>Which frame beams and edges a piece shows.</summary>
public class AutoRoofInfo
{
    public bool LeftBeam, RightBeam, TopBeam, CornerRightBeam, LeftEdge, RightEdge;
}

/// <summary>One beam of a piece's frame, named after its place; the frame variant holds its shape.</summary>
public record Beam(string Name);
