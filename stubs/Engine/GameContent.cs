// Stand-in for the game engine's block entities (not the engine): the members the roofing mod uses.
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Data and behaviour bound to one placed block; the world creates it when its block is set.</summary>
    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;

        public virtual void Initialize(ICoreAPI api) => Api = api;
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void MarkDirty(bool redrawOnClient = false) { }
        public virtual void FromTreeAttributes(TreeAttribute tree, IWorldAccessor worldForResolving) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    /// <summary>A block entity whose block is built from materials.</summary>
    public class BlockEntityChisel : BlockEntity
    {
    }

    public interface IRotatable
    {
    }
}
