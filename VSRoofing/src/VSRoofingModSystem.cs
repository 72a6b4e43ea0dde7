using Vintagestory.API.Common;

namespace VSRoofing;

/// <summary>Registers the roof piece's block and block entity classes, which its blocktype names.</summary>
public class VSRoofingModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("AutoRoofBlock", typeof(AutoRoofBlock));
        api.RegisterBlockEntityClass("AutoRoofEntity", typeof(AutoRoofEntity));
    }
}
