// Stand-in for the game engine's common API (not the engine): only the members the mods call,
// holding their values plainly. The engine's own behaviour lives in Host.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer }
    public enum EnumAppSide { Server, Client }
    public enum EnumHandling { PassThrough }
    public enum EnumBlockMaterial { Air, Stone, Ore, Soil, Gravel, Sand, Snow, Wood }
    public enum EnumParticleModel { Quad, Cube }
    public enum EnumItemUseCancelReason { ReleasedMouse }
    public enum EnumLightLevelType { MaxLight }

    public class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Warning(string message, params object[] args);
        void Error(string message);
    }

    public interface IModLoader
    {
        bool IsModEnabled(string modid);
        ModSystem GetModSystem(string fullName);
    }

    public interface ICoreAPICommon
    {
        EnumAppSide Side { get; }
        Dictionary<string, object> ObjectCache { get; }
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        string GetOrCreateDataPath(string foldername);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        int GetLightLevel(int x, int y, int z, EnumLightLevelType type);
        T GetBlockEntity<T>(BlockPos pos) where T : class;
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        long ElapsedMilliseconds { get; }
        IBlockAccessor BlockAccessor { get; }
        Random Rand { get; }
        void SpawnParticles(SimpleParticleProperties particles, IPlayer dualCallByPlayer = null);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume);
    }

    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        PlayerInventoryManager InventoryManager { get; }
        string PlayerUID { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    /// <summary>The hotbar; the server and client player of one person share it.</summary>
    public class PlayerInventoryManager
    {
        public ItemSlot[] Hotbar = { new(), new(), new(), new(), new(), new(), new(), new(), new(), new() };
        public int ActiveSlotNumber;
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlotNumber];
        public EnumTool? ActiveTool => ActiveHotbarSlot.Itemstack?.Collectible.Tool;
    }

    public class EntityControls { public bool LeftMouseDown { get; set; } }

    public class EntityPlayer
    {
        public ICoreAPI Api { get; set; }
        public IWorldAccessor World => Api.World;
        public long EntityId { get; set; }
        public EntityPos Pos { get; } = new();
        public EntityPos SidedPos => Pos;
        public Vec3d LocalEyePos { get; } = new(0, 1.6, 0);
        public EntityControls Controls { get; } = new();
        public AnimationManager TpAnimManager { get; } = new();
        public AnimationManager SelfFpAnimManager { get; } = new();
        public AnimationManager AnimManager => TpAnimManager;
        public ItemSlot LeftHandItemSlot { get; set; } = new();

        public void TryStopHandAction(bool forceStop, EnumItemUseCancelReason cancelReason) => Controls.LeftMouseDown = false;
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public Vec3d HitPosition = new(0.5, 0.5, 0.5);
        public BlockFacing Face = BlockFacing.UP;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int Durability;
        public TreeAttribute Attributes = new();
        /// <summary>
        /// This stub keeps durability as a plain field copied from the collectible's maximum. The
        /// engine's ItemStack has no such field and keeps the remaining durability in its
        /// attributes.
        /// </summary>
        public ItemStack(CollectibleObject collectible) { Collectible = collectible; Durability = collectible.Durability; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public bool Empty => Itemstack == null;
    }

    public class CollectibleObject
    {
        public AssetLocation Code;
        public EnumTool? Tool;
        public int Durability = 100;
        /// <summary>
        /// Here one speed serves every block material. The engine's CollectibleObject keeps a
        /// mining speed per block material.
        /// </summary>
        public float MiningSpeed = 1f;
        /// <summary>Animation the player plays while hitting a block with this in hand.</summary>
        public string HitAnimation;

        /// <summary>One breaking step on a block: hands the hit on to the block.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            Block block = player.Entity.World.BlockAccessor.GetBlock(blockSel.Position);
            return block.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        }

        public virtual void DamageItem(IWorldAccessor world, EntityPlayer byEntity, ItemSlot itemslot, int amount = 1)
        {
            itemslot.Itemstack.Durability -= amount;
            if (itemslot.Itemstack.Durability <= 0) itemslot.Itemstack = null;
        }
    }

    public class Block : CollectibleObject
    {
        public int Id;
        public string EntityClass;
        public EnumBlockMaterial BlockMaterial;
        public float Resistance = 2f;
        public int Color = unchecked((int)0xFF808080);
        public BlockSounds Sounds { get; set; }
        public Dictionary<string, string> Variant = new();
        public JsonObject Attributes = new();
        public virtual void OnLoaded(ICoreAPI api) { }

        public EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => BlockMaterial;

        /// <summary>
        /// Gives the block's single Color whatever the position, face or index. The engine samples
        /// a random colour from the block's texture.
        /// </summary>
        public int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => Color;

        /// <summary>
        /// One breaking step: plays the hit sound on every fifth step and returns what is left of
        /// the resistance after dt at the tool's mining speed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            CollectibleObject tool = itemslot?.Itemstack?.Collectible;
            AssetLocation sound = tool?.Tool is EnumTool t ? Sounds?.GetHitSound(t) : Sounds?.Hit;
            if (counter % 5 == 0 && sound != null)
            {
                var p = blockSel.Position;
                player.Entity.World.PlaySoundAt(sound, p.X + 0.5, p.Y + 0.5, p.Z + 0.5, player, true, 16, 1);
            }
            return remainingResistance - dt * (tool?.MiningSpeed ?? 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // This stub only turns the position into air. The engine's Block.OnBlockBroken also
            // spawns the block's drops, its breaking particles and its break sound.
            world.BlockAccessor.SetBlock(0, pos);
        }
    }

    public class BlockSounds
    {
        public AssetLocation Hit { get; set; }
        public Dictionary<EnumTool, AssetLocation> ByTool = new();

        /// <summary>The tool's own hit sound, else the block's general one.</summary>
        public AssetLocation GetHitSound(EnumTool tool) => ByTool != null && ByTool.TryGetValue(tool, out var s) ? s : Hit;

        public BlockSounds Clone() => new() { Hit = Hit, ByTool = ByTool == null ? null : new(ByTool) };
    }

    /// <summary>The dust a block gives off while it is being broken.</summary>
    public class BlockBreakingParticleProps
    {
        private readonly float quantity;
        public BlockBreakingParticleProps(float quantity) { this.quantity = quantity; }

        public virtual float Quantity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return quantity; }
        }
    }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            Domain = i < 0 ? "game" : domainAndPath.Substring(0, i);
            Path = domainAndPath.Substring(i + 1);
        }

        public static AssetLocation Create(string domainAndPath, string defaultDomain)
            => new(domainAndPath.Contains(':') ? domainAndPath : defaultDomain + ":" + domainAndPath);

        public string ToShortString() => Domain == "game" ? Path : ToString();
        public override string ToString() => Domain + ":" + Path;
    }

    public class SimpleParticleProperties
    {
        public float MinQuantity, AddQuantity, LifeLength, addLifeLength, GravityEffect, MinSize, MaxSize, Bounciness, WindAffectednes;
        public int Color, VertexFlags;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public EnumParticleModel ParticleModel;
        public EvolvingNatFloat SizeEvolve;
        public bool WithTerrainCollision, SelfPropelled;
        public object ClimateColorMap, SeasonColorMap;
    }

    public class AnimationMetaData
    {
        public string Animation;
        /// <summary>Length of the animation in frames, played at 30 frames a second.</summary>
        public int Frames = 40;
    }

    public class RunningAnimation
    {
        public AnimationMetaData Meta;
        public float CurrentFrame;
        public int Iterations;
    }

    public class AnimationTrigger { public string Animation; }

    public class ActiveSlotChangeEventArgs { }

    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public class AnimationManager
    {
        public event StartAnimationDelegate OnStartAnimation;
        public List<AnimationTrigger> Triggers = new();
        public Dictionary<string, RunningAnimation> ActiveAnimationsByAnimCode = new();

        public RunningAnimation GetAnimationState(string anim) => ActiveAnimationsByAnimCode.GetValueOrDefault(anim);
        public bool IsAnimationActive(string anim) => ActiveAnimationsByAnimCode.ContainsKey(anim);
        public void StopAnimation(string anim) => ActiveAnimationsByAnimCode.Remove(anim);

        /// <summary>Starts at frame 0 and tells the listeners.</summary>
        public void StartAnimation(AnimationMetaData meta)
        {
            ActiveAnimationsByAnimCode[meta.Animation] = new RunningAnimation { Meta = meta };
            var handling = EnumHandling.PassThrough;
            OnStartAnimation?.Invoke(ref meta, ref handling);
        }

        /// <summary>Moves every running animation on by dt; past its last frame it wraps and counts an iteration.</summary>
        public void OnFrame(float dt)
        {
            foreach (var ra in ActiveAnimationsByAnimCode.Values)
            {
                ra.CurrentFrame += dt * 30f;
                if (ra.CurrentFrame < ra.Meta.Frames) continue;
                ra.CurrentFrame %= ra.Meta.Frames;
                ra.Iterations++;
            }
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    using Vintagestory.API.MathTools;

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d Motion = new();
        public Vec3d XYZ => new(X, Y, Z);
    }
}
