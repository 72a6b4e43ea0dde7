// Stand-in for the game engine itself (not the engine): a single-player world in one process with
// a server side and a client side, mod loading, ticks, events and packets. What only a renderer
// or a sound card would show is recorded in Game.Effects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace Host
{
    public record Effect(EnumAppSide Side, string What, object Data, Vec3d At = null)
    {
        public override string ToString() => $"{Side} {What}: {Data}" + (At == null ? "" : $" at {At.X:0.##}, {At.Y:0.##}, {At.Z:0.##}");
    }

    public record Mod(string Id, string Folder, List<ModSystem> Systems);

    public class Game : IDisposable
    {
        public readonly string DataPath;
        public readonly List<Effect> Effects = new();
        public readonly List<string> Log = new();
        public readonly List<(string Channel, object Packet)> Packets = new();
        public readonly List<Mod> Mods = new();
        public readonly List<Block> BlockTypes = new() { new Block { Code = new AssetLocation("air"), BlockMaterial = EnumBlockMaterial.Air } };
        public readonly Dictionary<string, Type> BlockClasses = new(), BlockEntityClasses = new();
        public readonly BlockAccessor BlockAccessor;
        public readonly ServerAPI Server;
        public readonly ClientAPI Client;
        public Player ServerPlayer, ClientPlayer;
        public SystemMouseInWorldInteractions MouseInteractions;
        /// <summary>Game time since the process started; it runs on across worlds, as the engine's does.</summary>
        public long ElapsedMilliseconds => clock;
        static long clock;
        public bool Joined;
        readonly Queue<Action> packets = new();

        public Game(string dataPath)
        {
            DataPath = dataPath;
            BlockAccessor = new BlockAccessor(this);
            Server = new ServerAPI(this);
            Client = new ClientAPI(this);
        }

        /// <summary>A mod is its folder's modinfo.json and its assembly; each ModSystem in it is created once.</summary>
        public Mod LoadMod(string folder, Assembly assembly)
        {
            // Only modid is read from modinfo.json. Unlike the engine's mod loader, this stub
            // checks no dependencies and loads whatever assembly it is handed.
            using var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
            var systems = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract)
                .Select(t => (ModSystem)Activator.CreateInstance(t)).ToList();
            var mod = new Mod(info.RootElement.GetProperty("modid").GetString(), folder, systems);
            Mods.Add(mod);
            return mod;
        }

        /// <summary>Starts every mod system, then each on the server side, then on the client side; then loads the block types in the mods' assets.</summary>
        public void Start()
        {
            var systems = Mods.SelectMany(m => m.Systems).ToList();
            // Systems start in the order their mods were loaded. The engine instead sorts them by
            // execution order and skips systems that should not load on a side.
            systems.ForEach(s => s.Start(Server));
            systems.ForEach(s => s.StartServerSide(Server));
            systems.ForEach(s => s.StartClientSide(Client));
            foreach (var mod in Mods) BlockLoader.LoadBlockTypes(this, mod);
        }

        public Block RegisterBlock(Block block)
        {
            block.Id = BlockTypes.Count;
            BlockTypes.Add(block);
            block.OnLoaded(Server);
            return block;
        }

        public Block GetBlockType(string code) => BlockTypes.Find(b => b.Code.ToString() == AssetLocation.Create(code, "game").ToString());

        public string AssetPath(AssetLocation loc)
        {
            var mod = Mods.Find(m => m.Id == loc.Domain);
            return mod == null ? null : Path.Combine(mod.Folder, "assets", loc.Domain, loc.Path);
        }

        /// <summary>The player joins: both sides get their player, the client finalizes its level and the server greets it.</summary>
        public Player Join(string uid = "player1")
        {
            var inventory = new PlayerInventoryManager();
            var offhand = new ItemSlot();
            ServerPlayer = new Player { PlayerUID = uid, InventoryManager = inventory, Entity = new EntityPlayer { Api = Server, EntityId = 1, LeftHandItemSlot = offhand } };
            ClientPlayer = new Player { PlayerUID = uid, InventoryManager = inventory, Entity = new EntityPlayer { Api = Client, EntityId = 1, LeftHandItemSlot = offhand } };
            MouseInteractions = new SystemMouseInWorldInteractions(this);
            Joined = true;
            Client.Events.RaiseLevelFinalize();
            Server.Events.RaisePlayerNowPlaying(ServerPlayer);
            Flush();
            return ClientPlayer;
        }

        public void LeaveWorld()
        {
            if (!Joined) return;
            Joined = false;
            Client.Events.RaiseLeaveWorld();
        }

        /// <summary>A click: the client's handlers see it first and may take it.</summary>
        public bool MouseDown(EnumMouseButton button = EnumMouseButton.Left)
        {
            var e = new MouseEvent { Button = button };
            Client.Events.RaiseMouseDown(e);
            if (!e.Handled && button == EnumMouseButton.Left) ClientPlayer.Entity.Controls.LeftMouseDown = true;
            return !e.Handled;
        }

        public void MouseUp() => ClientPlayer.Entity.Controls.LeftMouseDown = false;

        public void SetActiveSlot(int slot)
        {
            Client.Events.RaiseBeforeActiveSlotChanged(new ActiveSlotChangeEventArgs());
            ClientPlayer.InventoryManager.ActiveSlotNumber = slot;
        }

        /// <summary>One frame: animations move on, the client ticks, what the server learns from the client is copied over, then the server ticks.</summary>
        public void Tick(float dt = 1 / 30f)
        {
            // The clock moves by dt rounded to whole milliseconds, rather than following measured
            // time as the engine's clock does. Each default tick of 1/30 s adds 33 ms, so thirty
            // ticks add 990 ms.
            clock += (long)Math.Round(dt * 1000);
            if (ClientPlayer != null)
            {
                ClientPlayer.Entity.TpAnimManager.OnFrame(dt);
                ClientPlayer.Entity.SelfFpAnimManager.OnFrame(dt);
            }
            Client.Events.Tick(ElapsedMilliseconds);
            if (ServerPlayer != null)
            {
                EntityPlayer c = ClientPlayer.Entity, s = ServerPlayer.Entity;
                s.Controls.LeftMouseDown = c.Controls.LeftMouseDown;
                (s.Pos.X, s.Pos.Y, s.Pos.Z, s.Pos.Yaw, s.Pos.Motion) = (c.Pos.X, c.Pos.Y, c.Pos.Z, c.Pos.Yaw, c.Pos.Motion);
                ServerPlayer.CurrentBlockSelection = ClientPlayer.CurrentBlockSelection;
            }
            // Packets travel without delay. Whatever the client sent this tick is handled before
            // the server ticks, and whatever the server sent is handled before Tick returns. The
            // engine delivers packets over its network connection instead.
            Flush();
            Server.Events.Tick(ElapsedMilliseconds);
            Flush();
        }

        public void Run(float seconds, float dt = 1 / 30f)
        {
            for (float t = 0; t < seconds; t += dt) Tick(dt);
        }

        /// <summary>Tesselates the block entity at pos into one mesh, as the client's chunk tesselator does.</summary>
        public MeshData Tesselate(BlockPos pos)
        {
            var pool = new MeshPool();
            BlockAccessor.GetBlockEntity<BlockEntity>(pos)?.OnTesselation(pool, Client.Tesselator);
            return pool.Mesh;
        }

        internal void Queue(Action delivery) => packets.Enqueue(delivery);

        void Flush()
        {
            while (packets.Count > 0) packets.Dequeue()();
        }

        internal void Show(EnumAppSide side, string what, object data, Vec3d at = null) => Effects.Add(new Effect(side, what, data, at));

        public void Dispose()
        {
            LeaveWorld();
            foreach (var sys in Mods.SelectMany(m => m.Systems)) sys.Dispose();
        }
    }

    /// <summary>Turns a mod's blocktypes/*.json into blocks: one per combination of its variant states, of the block class it names.</summary>
    public static class BlockLoader
    {
        /// <summary>
        /// Only class, entityClass, variantgroups, attributes and resistance are read. The engine's
        /// loader also applies shape, textures, sounds, drops and per-variant values, none of which
        /// these blocks get.
        /// </summary>
        public static void LoadBlockTypes(Game game, Mod mod)
        {
            string dir = Path.Combine(mod.Folder, "assets", mod.Id, "blocktypes");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                JsonObject def = JsonNode.Parse(File.ReadAllText(file)).AsObject();
                var variants = new List<Dictionary<string, string>> { new() };
                foreach (JsonNode group in def["variantgroups"]?.AsArray() ?? new JsonArray())
                    variants = variants.SelectMany(v => group["states"].AsArray().Select(state =>
                        new Dictionary<string, string>(v) { [(string)group["code"]] = (string)state })).ToList();

                foreach (var variant in variants)
                {
                    string cls = (string)def["class"];
                    Block block = cls != null && game.BlockClasses.TryGetValue(cls, out var type) ? (Block)Activator.CreateInstance(type) : new Block();
                    block.Code = new AssetLocation(mod.Id + ":" + string.Join("-", variant.Values.Prepend((string)def["code"])));
                    block.EntityClass = (string)def["entityClass"];
                    block.Variant = variant;
                    block.Attributes = def["attributes"]?.DeepClone().AsObject() ?? new JsonObject();
                    if (def["resistance"] != null) block.Resistance = (float)def["resistance"];
                    game.RegisterBlock(block);
                }
            }
        }
    }

    /// <summary>Turns a shape into a plain box mesh, the eight corners of one block (no renderer); a missing shape gives none.</summary>
    public class Tesselator : ITesselatorAPI
    {
        readonly Game game;
        public Tesselator(Game game) { this.game = game; }

        public MeshData TesselateShape(string shapePath)
        {
            var loc = AssetLocation.Create(shapePath, "game");
            var mesh = new MeshData();
            if (!File.Exists(game.AssetPath(new AssetLocation(loc.Domain + ":shapes/" + loc.Path + ".json"))))
            {
                game.Log.Add("[Warning] Shape not found: " + loc);
                return mesh;
            }
            for (int i = 0; i < 8; i++) mesh.xyz.AddRange(new float[] { i & 1, (i >> 1) & 1, (i >> 2) & 1 });
            return mesh;
        }
    }

    public class MeshPool : ITerrainMeshPool
    {
        public readonly MeshData Mesh = new();
        public void AddMeshData(MeshData data) => Mesh.AddMeshData(data);
    }

    public class Player : IClientPlayer, IServerPlayer
    {
        public EntityPlayer Entity { get; set; }
        public PlayerInventoryManager InventoryManager { get; set; }
        public string PlayerUID { get; set; }
        public BlockSelection CurrentBlockSelection { get; set; }
        public EnumCameraMode CameraMode { get; set; }
        public ServerPlayerData WorldData { get; } = new();
    }

    public class BlockAccessor : IBlockAccessor
    {
        readonly Game game;
        public readonly Dictionary<BlockPos, int> BlockIds = new();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        public readonly Dictionary<BlockPos, int> Light = new();
        public int SunLight = 24;

        public BlockAccessor(Game game) { this.game = game; }

        public Block GetBlock(BlockPos pos) => game.BlockTypes[BlockIds.GetValueOrDefault(pos)];

        /// <summary>Puts a block at pos, placed from the stack given; the entity of the block it replaces is removed first, and a block with an entity class gets its entity.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemStack)
        {
            BlockEntity old = BlockEntities.GetValueOrDefault(pos);
            BlockEntities.Remove(pos);
            if (blockId == 0) BlockIds.Remove(pos); else BlockIds[pos] = blockId;
            old?.OnBlockRemoved();
            Block block = game.BlockTypes[blockId];
            if (block.EntityClass == null || !game.BlockEntityClasses.TryGetValue(block.EntityClass, out var type)) return;
            var be = (BlockEntity)Activator.CreateInstance(type);
            be.Pos = pos;
            be.Block = block;
            BlockEntities[pos] = be;
            be.Initialize(game.Server);
            be.OnBlockPlaced(byItemStack);
        }

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>
        /// The type argument is ignored. Every position not set in Light reads SunLight, which is
        /// 24 unless changed, while the engine works light out from the world.
        /// </summary>
        public int GetLightLevel(int x, int y, int z, EnumLightLevelType type) => Light.TryGetValue(new BlockPos(x, y, z), out int l) ? l : SunLight;

        public T GetBlockEntity<T>(BlockPos pos) where T : class => BlockEntities.GetValueOrDefault(pos) as T;
    }

    public class World : IClientWorldAccessor
    {
        readonly Game game;
        public EnumAppSide Side { get; }
        public World(Game game, EnumAppSide side) { this.game = game; Side = side; }

        public IClientPlayer Player => game.ClientPlayer;
        public long ElapsedMilliseconds => game.ElapsedMilliseconds;
        public IBlockAccessor BlockAccessor => game.BlockAccessor;
        public Random Rand { get; } = new();

        public void SpawnParticles(SimpleParticleProperties particles, IPlayer dualCallByPlayer = null)
            => game.Show(Side, "particles", particles, particles.MinPos);

        public void AddCameraShake(float strength) => game.Show(Side, "camera shake", strength);

        /// <summary>Plays a sound; a sound of a loaded mod's domain must exist in its assets.</summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume)
        {
            string file = game.AssetPath(location);
            if (file != null && !File.Exists(file + ".ogg")) game.Log.Add("[Warning] Sound not found: " + location);
            game.Show(Side, "sound", location, new Vec3d(posx, posy, posz));
        }
    }

    public class Logger : ILogger
    {
        readonly Game game;
        public Logger(Game game) { this.game = game; }
        public void Warning(string message, params object[] args) => game.Log.Add("[Warning] " + (args.Length > 0 ? string.Format(message, args) : message));
        public void Error(string message) => game.Log.Add("[Error] " + message);
    }

    public class ModLoader : IModLoader
    {
        readonly Game game;
        public ModLoader(Game game) { this.game = game; }
        public bool IsModEnabled(string modid) => game.Mods.Any(m => m.Id == modid);
        public ModSystem GetModSystem(string fullName) => game.Mods.SelectMany(m => m.Systems).FirstOrDefault(s => s.GetType().FullName == fullName);
    }

    public class EventAPI : IClientEventAPI, IServerEventAPI
    {
        class Listener { public long Id, Last; public int Interval; public bool Once; public Action<float> Handler; }

        readonly Game game;
        readonly List<Listener> listeners = new();
        long nextId = 1;
        public EventAPI(Game game) { this.game = game; }

        public event MouseEventDelegate MouseDown;
        public event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        public event Action LevelFinalize;
        public event Action LeaveWorld;
        public event Action<IServerPlayer> PlayerNowPlaying;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => Add(onGameTick, millisecondInterval, false);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => Add(onDelayedCallback, millisecondDelay, true);
        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);

        long Add(Action<float> handler, int interval, bool once)
        {
            listeners.Add(new Listener { Id = nextId, Last = game.ElapsedMilliseconds, Interval = interval, Once = once, Handler = handler });
            return nextId++;
        }

        /// <summary>Calls each listener and callback that is due; those added meanwhile wait for the next tick.</summary>
        public void Tick(long now)
        {
            foreach (var l in listeners.ToArray())
            {
                if (!listeners.Contains(l) || now - l.Last < l.Interval) continue;
                float dt = (now - l.Last) / 1000f;
                l.Last = now;
                if (l.Once) listeners.Remove(l);
                l.Handler(dt);
            }
        }

        public void RaiseMouseDown(MouseEvent e) => MouseDown?.Invoke(e);
        public void RaiseLevelFinalize() => LevelFinalize?.Invoke();
        public void RaiseLeaveWorld() => LeaveWorld?.Invoke();
        public void RaisePlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);

        public void RaiseBeforeActiveSlotChanged(ActiveSlotChangeEventArgs args) => BeforeActiveSlotChanged?.Invoke(args);
    }

    /// <summary>One side's channels; a packet is serialized with protobuf-net and the bytes are handed to the other side's channel of the same name.</summary>
    public class NetworkAPI : IClientNetworkAPI, IServerNetworkAPI
    {
        internal readonly Game game;
        internal readonly EnumAppSide side;
        public readonly Dictionary<string, Channel> Channels = new();
        public NetworkAPI(Game game, EnumAppSide side) { this.game = game; this.side = side; }

        Channel Register(string name) => Channels[name] = new Channel(this, name);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => Register(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => Register(channelName);
        internal NetworkAPI Peer => side == EnumAppSide.Client ? game.Server.Network : game.Client.Network;
    }

    public class Channel : IClientNetworkChannel, IServerNetworkChannel
    {
        readonly NetworkAPI net;
        readonly string name;
        readonly List<Type> types = new();
        readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();
        public Channel(NetworkAPI net, string name) { this.net = net; this.name = name; }

        public bool Connected => net.game.Joined;

        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() { types.Add(typeof(T)); return this; }
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() { types.Add(typeof(T)); return this; }

        IClientNetworkChannel IClientNetworkChannel.SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = (_, p) => handler((T)p);
            return this;
        }

        IServerNetworkChannel IServerNetworkChannel.SetMessageHandler<T>(Action<IServerPlayer, T> handler)
        {
            handlers[typeof(T)] = (from, p) => handler(from, (T)p);
            return this;
        }

        void IClientNetworkChannel.SendPacket<T>(T message) => Send(message);
        /// <summary>
        /// The players argument is ignored: a server packet always goes to the one client, while
        /// the engine sends it only to the players listed.
        /// </summary>
        void IServerNetworkChannel.SendPacket<T>(T message, params IServerPlayer[] players) => Send(message);

        void Send<T>(T message)
        {
            int id = types.IndexOf(typeof(T));
            if (id < 0) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {name}");
            var ms = new MemoryStream();
            Serializer.Serialize(ms, message);
            byte[] bytes = ms.ToArray();
            net.game.Queue(() => net.Peer.Channels.GetValueOrDefault(name)?.Receive(id, bytes));
        }

        void Receive(int id, byte[] bytes)
        {
            Type type = types[id];
            object packet = Serializer.NonGeneric.Deserialize(type, new MemoryStream(bytes));
            net.game.Packets.Add((name, packet));
            if (handlers.TryGetValue(type, out var handler)) handler(net.game.ServerPlayer, packet);
        }
    }

    public abstract class CoreAPI : ICoreAPI
    {
        protected readonly Game game;
        public readonly EventAPI Events;
        public readonly NetworkAPI Network;
        protected CoreAPI(Game game, EnumAppSide side)
        {
            this.game = game;
            Side = side;
            World = new World(game, side);
            Events = new EventAPI(game);
            Network = new NetworkAPI(game, side);
            Logger = new Logger(game);
            ModLoader = new ModLoader(game);
        }

        public EnumAppSide Side { get; }
        public World World { get; }
        IWorldAccessor ICoreAPI.World => World;
        public Dictionary<string, object> ObjectCache { get; } = new();
        public ILogger Logger { get; }
        public IModLoader ModLoader { get; }

        public string GetOrCreateDataPath(string foldername)
        {
            string path = Path.Combine(game.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }

        public void RegisterBlockClass(string className, Type blockType) => game.BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => game.BlockEntityClasses[className] = blockEntityType;
    }

    public class ServerAPI : CoreAPI, ICoreServerAPI
    {
        public ServerAPI(Game game) : base(game, EnumAppSide.Server) { }
        IServerEventAPI ICoreServerAPI.Event => Events;
        IServerNetworkAPI ICoreServerAPI.Network => Network;
    }

    public class ClientAPI : CoreAPI, ICoreClientAPI
    {
        public ClientAPI(Game game) : base(game, EnumAppSide.Client) { }
        IClientWorldAccessor ICoreClientAPI.World => World;
        IClientEventAPI ICoreClientAPI.Event => Events;
        IClientNetworkAPI ICoreClientAPI.Network => Network;
        public ITesselatorAPI Tesselator => new Tesselator(game);
        public GuiAPI Gui { get; } = new();
        public InputAPI Input { get; } = new();

        public void TriggerIngameError(object sender, string errorCode, string text) => game.Show(Side, "ingame error", errorCode + ": " + text);
    }
}

namespace Vintagestory.Client.NoObf
{
    using Host;

    public class BlockDamage
    {
        public float RemainingResistance;
        public int Counter;
    }

    /// <summary>
    /// The client's block breaking: while the left mouse is down on a selected block, the held
    /// tool's hit animation plays and each tick breaks a little more of the block; at zero the
    /// server breaks it. Once a second, blocks no longer hit heal. Each join makes one; leaving the world stops it.
    /// </summary>
    public class SystemMouseInWorldInteractions
    {
        readonly Game game;
        public readonly Dictionary<BlockPos, BlockDamage> Damaged = new();
        public readonly BlockBreakingParticleProps Dust = new(8);
        BlockPos current;
        string playing;

        public SystemMouseInWorldInteractions(Game game)
        {
            this.game = game;
            long[] ids = { game.Client.Events.RegisterGameTickListener(OnGameTick, 0), game.Client.Events.RegisterGameTickListener(OnEverySecond, 1000) };
            game.Client.Events.LeaveWorld += () => Array.ForEach(ids, game.Client.Events.UnregisterGameTickListener);
        }

        void OnGameTick(float dt)
        {
            Player plr = game.ClientPlayer;
            EntityPlayer ep = plr.Entity;
            BlockSelection sel = plr.CurrentBlockSelection;
            ItemSlot slot = plr.InventoryManager.ActiveHotbarSlot;
            bool hitting = ep.Controls.LeftMouseDown && sel != null;

            string anim = hitting ? slot.Itemstack?.Collectible.HitAnimation : null;
            if (playing != null && playing != anim)
            {
                ep.TpAnimManager.StopAnimation(playing);
                ep.SelfFpAnimManager.StopAnimation(playing);
            }
            if (anim != null && !ep.TpAnimManager.IsAnimationActive(anim))
            {
                ep.TpAnimManager.StartAnimation(new AnimationMetaData { Animation = anim });
                ep.SelfFpAnimManager.StartAnimation(new AnimationMetaData { Animation = anim });
            }
            playing = anim;

            current = hitting ? sel.Position : null;
            Block block = hitting ? game.Client.World.BlockAccessor.GetBlock(current) : null;
            if (block == null || block.Id == 0) return;

            if (!Damaged.TryGetValue(current, out var d)) Damaged[current] = d = new BlockDamage { RemainingResistance = block.Resistance };
            d.RemainingResistance = slot.Empty
                ? block.OnGettingBroken(plr, sel, slot, d.RemainingResistance, dt, d.Counter)
                : slot.Itemstack.Collectible.OnBlockBreaking(plr, sel, slot, d.RemainingResistance, dt, d.Counter);
            d.Counter++;

            float quantity = Dust.Quantity;
            if (quantity > 0) game.Client.World.SpawnParticles(new SimpleParticleProperties { MinQuantity = quantity, Color = block.Color, MinPos = new Vec3d(current.X + 0.5, current.Y + 0.5, current.Z + 0.5) });

            if (d.RemainingResistance > 0) return;
            BlockPos pos = current;
            Damaged.Remove(pos);
            game.Queue(() => game.BlockAccessor.GetBlock(pos).OnBlockBroken(game.Server.World, pos, game.ServerPlayer, 1f));
        }

        /// <summary>Blocks that are no longer being hit heal back to full.</summary>
        public void OnEverySecond(float dt)
        {
            foreach (var pos in Damaged.Keys.ToList())
                if (!pos.Equals(current)) Damaged.Remove(pos);
        }
    }
}
