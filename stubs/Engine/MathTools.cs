// Stand-in for the game engine's math types (not the engine): plain vectors, positions and faces.
using System;

namespace Vintagestory.API.MathTools
{
    public enum EnumAxis { X, Y, Z }
    public enum EnumTransformFunction { LINEAR }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vec3d Zero => new();
        public Vec3d Add(Vec3d a) { X += a.X; Y += a.Y; Z += a.Z; return this; }
        public Vec3d AddCopy(Vec3d a) => new(X + a.X, Y + a.Y, Z + a.Z);
    }

    public class Vec3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vec3f Zero => new();
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public float Dot(Vec3f b) => X * b.X + Y * b.Y + Z * b.Z;

        public Vec3f Normalize()
        {
            float len = Length();
            if (len > 0) { X /= len; Y /= len; Z /= len; }
            return this;
        }
    }

    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// InternalY is just Y here because this stub keeps no dimension on a position; the
        /// engine's BlockPos adds the dimension's offset to Y.
        /// </summary>
        public int InternalY => Y;
        public BlockPos AddCopy(BlockFacing facing) => new(X + facing.Normali[0], Y + facing.Normali[1], Z + facing.Normali[2]);
        public bool Equals(BlockPos o) => o is not null && X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new(0, "north", 0, 0, -1, EnumAxis.Z);
        public static readonly BlockFacing EAST = new(1, "east", 1, 0, 0, EnumAxis.X);
        public static readonly BlockFacing SOUTH = new(2, "south", 0, 0, 1, EnumAxis.Z);
        public static readonly BlockFacing WEST = new(3, "west", -1, 0, 0, EnumAxis.X);
        public static readonly BlockFacing UP = new(4, "up", 0, 1, 0, EnumAxis.Y);
        public static readonly BlockFacing DOWN = new(5, "down", 0, -1, 0, EnumAxis.Y);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public readonly int Index;
        public readonly string Code;
        public readonly int[] Normali;
        public readonly EnumAxis Axis;

        BlockFacing(int index, string code, int x, int y, int z, EnumAxis axis)
        {
            Index = index; Code = code; Normali = new[] { x, y, z }; Axis = axis;
        }

        public Vec3f Normalf => new(Normali[0], Normali[1], Normali[2]);
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];
        /// <summary>The next horizontal face clockwise seen from above (north, east, south, west).</summary>
        public BlockFacing GetCW() => ALLFACES[(Index + 1) % 4];
        public BlockFacing GetCCW() => ALLFACES[(Index + 3) % 4];
        public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code);
        public override string ToString() => Code;
    }

    public static class GameMath
    {
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static double Sqrt(double val) => Math.Sqrt(val);
    }

    /// <summary>
    /// This stub only stores the transform and factor; the engine's class can also evaluate the
    /// curve from them.
    /// </summary>
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }
    }
}
