using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSRoofing;

/// <summary>The covering shape of one roof material, and how far it is moved.</summary>
public class AutoRoofVariant
{
    public AutoRoofShape Shape;
}

public class AutoRoofShape
{
    public string Base;
    public Vec3f Offset;
}

/// <summary>
/// The roof piece block. Its attributes hold the covering shape of each roof material
/// (autoRoofVariants), the beam shapes of each frame (frameVariants) and how far the covering is
/// moved on each side (shapeTranslations).
/// </summary>
public class AutoRoofBlock : Block
{
    public Dictionary<string, AutoRoofVariant> AutoRoofVariants;
    public Dictionary<string, JsonObject> FrameVariants;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        AutoRoofVariants = Attributes["autoRoofVariants"].AsObject().ToDictionary(kv => kv.Key, kv => new AutoRoofVariant
        {
            Shape = new AutoRoofShape { Base = (string)kv.Value["shape"]["base"], Offset = ToVec3f(kv.Value["shape"]["offset"]) ?? new Vec3f() }
        });
        FrameVariants = Attributes["frameVariants"].AsObject().ToDictionary(kv => kv.Key, kv => kv.Value.AsObject());
    }

    /// <summary>The roof variant of the first material that has one, else the first variant.</summary>
    public string RoofVariant(string[] materials) => materials?.FirstOrDefault(AutoRoofVariants.ContainsKey) ?? AutoRoofVariants.Keys.First();

    /// <summary>The beam shapes of the frame, else of the first frame.</summary>
    public JsonObject FrameVariant(string frame) => frame != null && FrameVariants.TryGetValue(frame, out var variant) ? variant : FrameVariants.Values.First();

    public Vec3f GetShapeTranslation(string side) => ToVec3f(Attributes["shapeTranslations"]?[side]);

    static Vec3f ToVec3f(JsonNode node) => node is JsonArray a ? new Vec3f((float)a[0], (float)a[1], (float)a[2]) : null;
}
