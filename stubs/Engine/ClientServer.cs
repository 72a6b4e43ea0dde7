// Stand-in for the game engine's client, server and utility API (not the engine): interfaces and
// plain data types only; Host.cs implements them.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumCameraMode { FirstPerson, ThirdPerson }
    public enum EnumMouseButton { Left, Right }
    public enum EnumDialogType { HUD, Dialog }

    public delegate void MouseEventDelegate(MouseEvent e);
    public delegate EnumHandling ActiveSlotChangeDelegate(ActiveSlotChangeEventArgs args);

    public class MouseEvent
    {
        public EnumMouseButton Button;
        public bool Handled { get; set; }
    }

    public interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        void AddCameraShake(float strength);
    }

    public interface IClientEventAPI
    {
        event MouseEventDelegate MouseDown;
        event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        event Action LevelFinalize;
        event Action LeaveWorld;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    public interface IClientNetworkChannel
    {
        bool Connected { get; }
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
    }

    public class ElementBounds
    {
        public int X, Y, Width, Height;
        public bool PointInside(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
    }

    public class GuiComposer
    {
        public ElementBounds Bounds = new();
    }

    public class GuiDialog
    {
        public string DebugName;
        public EnumDialogType DialogType = EnumDialogType.Dialog;
        public bool Opened = true;
        public bool CapturesRawMouse;
        public Dictionary<string, GuiComposer> Composers = new();
        public bool IsOpened() => Opened;
        public bool CaptureRawMouse() => CapturesRawMouse;
    }

    public class GuiAPI { public List<GuiDialog> OpenedGuis = new(); }
    public class InputAPI { public int MouseX, MouseY; }

    public class MeshData
    {
        public List<float> xyz = new();
        /// <summary>
        /// In this stub the positions are a growable list and VerticesCount is worked out as its
        /// length divided by three. The engine's MeshData keeps a float array with a separately
        /// kept vertex count.
        /// </summary>
        public int VerticesCount => xyz.Count / 3;

        public MeshData Translate(Vec3f offset)
        {
            for (int i = 0; i < xyz.Count; i += 3) { xyz[i] += offset.X; xyz[i + 1] += offset.Y; xyz[i + 2] += offset.Z; }
            return this;
        }

        public void AddMeshData(MeshData data) => xyz.AddRange(data.xyz);
        public void Dispose() => xyz.Clear();
    }

    public interface ITesselatorAPI
    {
        MeshData TesselateShape(string shapePath);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        IClientEventAPI Event { get; }
        IClientNetworkAPI Network { get; }
        ITesselatorAPI Tesselator { get; }
        GuiAPI Gui { get; }
        InputAPI Input { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer
    {
        ServerPlayerData WorldData { get; }
    }

    public class ServerPlayerData { public float PickingRange = 5f; }

    public interface IServerEventAPI
    {
        event Action<IServerPlayer> PlayerNowPlaying;
    }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerEventAPI Event { get; }
        IServerNetworkAPI Network { get; }
    }
}

namespace Vintagestory.API.Util
{
    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>Tree-shaped data a block entity saves.</summary>
    public class TreeAttribute : Dictionary<string, object> { }
}
