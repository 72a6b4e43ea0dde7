/*
 * Gives shovel digging client-side hit feedback with the same arm-and-cross scheme. Start events
 * of the shovel dig animations from the manager matching the camera mode arm a hit, and a per-tick
 * poll fires one hit when the running animation's frame crosses the configured shake frame. On
 * soil, gravel, sand or snow a hit picks a random surface-specific dig sound. Until a zero-delay
 * callback restores the original, that block carries a cloned sound set with no generic hit or
 * shovel sound. The impact goes out through DurabilityHelper between two DamageGate arm calls, and
 * particles fly toward the player and to their right. Slot changes reset all state and suppress
 * hits until a new swing is seen.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using ImmersiveMining;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;

namespace Systems
{
    public class Shovel : IDisposable
    {
        private readonly ICoreClientAPI capi;

        private readonly AnimationManager animMgr;
        private readonly AnimationManager tpMgr;
        private readonly AnimationManager fpSelfMgr;

        /// <summary>
        /// Read once from ShovelConfig: the frame that triggers the hit and the camera shake
        /// strength.
        /// </summary>
        private readonly float _shakeFrame;
        private readonly float _shakeAmount;

        /// <summary>
        /// Armed on a swing start and cleared when the hit plays, giving at most one hit per swing.
        /// </summary>
        private bool _hitArmed;

        /// <summary>
        /// Marks that a start event for _registeredAnim was accepted; further starts of that
        /// animation are ignored until PlayOneHit clears the mark.
        /// </summary>
        private bool _callbackRegistered;
        private string _registeredAnim;

        private AnimationManager _activeMgr;
        private string _activeAnim;

        private const string LogPrefix = "[ImmersiveMining/Shovel]";

        /// <summary>
        /// Case-insensitive match on both shovel dig animation names.
        /// </summary>
        static bool IsShovelAnim(string anim) =>
            anim.Equals("shoveldignew", StringComparison.OrdinalIgnoreCase) ||
            anim.Equals("shoveldig",    StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The previous tick's iteration and frame; -1 means there is no baseline.
        /// </summary>
        int _lastIter = -1;
        float _lastFrame = 0f;
        long _tickId = 0;
        bool _suppressAfterSlotChange = false;
        readonly List<Action> _unsubscribe = new();

        /// <summary>
        /// Throws on a null api. Otherwise it reads the player's managers, adds start handlers to
        /// each non-null one, hooks the slot change and registers a tick with interval 0.
        /// </summary>
        public Shovel(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));

            animMgr = api.World.Player.Entity.AnimManager;
            _shakeFrame = ShovelConfig.ShakeFrame;
            _shakeAmount = ShovelConfig.ShakeAmount;

            EntityPlayer entity = api.World.Player.Entity;
            tpMgr = entity?.TpAnimManager;
            fpSelfMgr = entity?.SelfFpAnimManager;

            Subscribe(animMgr);
            Subscribe(tpMgr);
            Subscribe(fpSelfMgr);

            capi.Event.BeforeActiveSlotChanged += OnBeforeSlotChanged;

            _tickId = capi.Event.RegisterGameTickListener(OnClientTick, 0);
        }

        /// <summary>
        /// Clears swing tracking and baselines, strips shovel triggers from all three managers and
        /// suppresses hits. It also clears the DamageGate sequence for the player and returns
        /// PassThrough.
        /// </summary>
        EnumHandling OnBeforeSlotChanged(ActiveSlotChangeEventArgs args)
        {
            _hitArmed = false;
            _callbackRegistered = false;
            _registeredAnim = null;
            _activeMgr = null;
            _activeAnim = null;
            _lastIter = -1;
            _lastFrame = 0f;

            // Strip existing triggers on all managers to prevent cross-contamination.
            RemoveAllShovelTriggers(animMgr);
            RemoveAllShovelTriggers(tpMgr);
            RemoveAllShovelTriggers(fpSelfMgr);

            _suppressAfterSlotChange = true;

            // new active slot: clear any prior swing sequencing
            ImmersiveMining.DamageGate.ClearFor(capi.World.Player.Entity.EntityId);

            return EnumHandling.PassThrough;
        }

        /// <summary>
        /// The local function captures mgr so HandleStart receives the sender; the undo lambda
        /// removes that same delegate.
        /// </summary>
        void Subscribe(AnimationManager mgr)
        {
            if (mgr == null) return;
            bool Handler(ref AnimationMetaData meta, ref EnumHandling h) => HandleStart(mgr, ref meta, ref h);
            mgr.OnStartAnimation += Handler;
            _unsubscribe.Add(() => mgr.OnStartAnimation -= Handler);
        }

        /// <summary>
        /// Applies the same filter as the pickaxe: a shovel animation from the manager matching the
        /// camera mode, not yet registered, with a state at frame 0.1 or less. Unlike the pickaxe,
        /// suppression ends only after every check has passed.
        /// </summary>
        bool HandleStart(AnimationManager senderMgr, ref AnimationMetaData meta, ref EnumHandling handling)
        {
            if (!IsShovelAnim(meta.Animation)) return true;

            bool fpSelf = capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;

            if (fpSelf)
            {
                if (senderMgr != fpSelfMgr) return true;
            }
            else
            {
                if (senderMgr == fpSelfMgr) return true;
            }

            if (_callbackRegistered && _registeredAnim == meta.Animation) return true;

            var state = senderMgr.GetAnimationState(meta.Animation);
            if (state == null) return true;
            // For example, a start seen at frame 0.05 is accepted, while one at 0.3 is already
            // under way and ignored.
            if (state.CurrentFrame > 0.1f) return true;

            _activeMgr  = senderMgr;
            _activeAnim = meta.Animation;

            // Drops the sender's existing shovel triggers before arming.
            senderMgr.Triggers?.RemoveAll(t => IsShovelAnim(t.Animation));

            _hitArmed = true;

            _callbackRegistered = true;
            _registeredAnim = meta.Animation;

            _lastIter  = state.Iterations;
            _lastFrame = state.CurrentFrame;

            _suppressAfterSlotChange = false;

            // signal a new swing to the DamageGate
            ImmersiveMining.DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);

            return true;
        }

        /// <summary>
        /// With no running dig animation this also resets the iteration and frame baseline, so the
        /// next state found starts from -1 and 0.
        /// </summary>
        void OnClientTick(float dt)
        {
            if (!TryGetState(out var mgr, out var anim, out var state))
            {
                _hitArmed = false;
                _activeMgr = null;
                _activeAnim = null;
                _lastIter = -1;
                _lastFrame = 0f;
                return;
            }

            bool holding = IsHoldingShovel();

            // While suppressed or not holding a shovel, only the baseline moves; holding is
            // checked again so suppression can only end with a shovel in hand.
            if (_suppressAfterSlotChange || !holding)
            {
                if (_suppressAfterSlotChange && IsHoldingShovel())
                {
                    bool iterAdvanced = _lastIter >= 0 && state.Iterations > _lastIter;
                    bool frameWrapped = _lastIter >= 0 && state.CurrentFrame < _lastFrame;
                    // With _lastIter at -1 after a reset, only freshStart can end suppression, for
                    // example at frame 0.05.
                    bool freshStart   = state.CurrentFrame <= 0.1f;
                    if (iterAdvanced || frameWrapped || freshStart)
                    {
                        _suppressAfterSlotChange = false;
                        _hitArmed = true;
                        ImmersiveMining.DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
                    }
                }

                _lastIter  = state.Iterations;
                _lastFrame = state.CurrentFrame;
                return;
            }

            // Any iteration change arms a new swing and tells the DamageGate.
            if (state.Iterations != _lastIter)
            {
                _lastIter = state.Iterations;
                _hitArmed = true;
                ImmersiveMining.DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
            }

            if (_hitArmed && Crossed(_lastFrame, state.CurrentFrame, _shakeFrame))
            {
                PlayOneHit();
            }

            _lastFrame = state.CurrentFrame;
        }

        /// <summary>
        /// A crossing only counts forward: with threshold 0.5, 0.45 to 0.55 fires, while 0.95 to
        /// 0.05 returns false at once.
        /// </summary>
        static bool Crossed(float prev, float cur, float threshold)
        {
            if (cur < prev) return false;
            return prev < threshold && cur >= threshold;
        }

        /// <summary>
        /// Managers are tried in order: last active, the camera mode's manager, the other of tp and
        /// self fp, then the general one. Names are tried in order: last active, shoveldignew,
        /// shoveldig. The first state found becomes active; when none is found it returns false
        /// with a null state.
        /// </summary>
        bool TryGetState(out AnimationManager mgr, out string anim, out RunningAnimation state)
        {
            string[] animsOrder = _activeAnim == null
                ? new[] { "shoveldignew", "shoveldig" }
                : new[] { _activeAnim, "shoveldignew", "shoveldig" };

            var mgrs = new[] { _activeMgr, capi.World.Player.CameraMode == EnumCameraMode.FirstPerson ? fpSelfMgr : tpMgr, capi.World.Player.CameraMode == EnumCameraMode.FirstPerson ? tpMgr : fpSelfMgr, animMgr };

            foreach (var m in mgrs)
            {
                if (m == null) continue;
                foreach (var a in animsOrder)
                {
                    var st = m.GetAnimationState(a);
                    if (st != null)
                    {
                        mgr = m;
                        anim = a;
                        state = st;
                        _activeMgr = m;
                        _activeAnim = a;
                        return true;
                    }
                }
            }

            mgr = animMgr;
            anim = "shoveldignew";
            state = null;
            return false;
        }

        /// <summary>
        /// False when any link from player to the stack's tool is null or the tool is not a shovel.
        /// </summary>
        bool IsHoldingShovel()
        {
            ItemSlot slot = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            return slot?.Itemstack?.Collectible?.Tool == EnumTool.Shovel;
        }

        /// <summary>
        /// Rechecks holding and armed, disarms, releases the registration and shakes the camera
        /// before handling sound, impact and particles.
        /// </summary>
        void PlayOneHit()
        {
            if (!IsHoldingShovel()) return;
            if (!_hitArmed) return;
            _hitArmed = false;

            _callbackRegistered = false;
            _registeredAnim = null;

            capi.World.AddCameraShake(_shakeAmount);

            BlockSelection sel = capi.World.Player?.CurrentBlockSelection;
            Block block = sel != null ? capi.World.BlockAccessor.GetBlock(sel.Position) : null;

            AssetLocation overrideSound = null;
            BlockSounds savedSounds = null;
            bool restoreSoundsOnNextTick = false;

            // Soil, gravel, sand and snow count as loose; other materials, or no block, use the
            // block's own sounds.
            bool isLooseSurface = block != null &&
                (block.BlockMaterial == EnumBlockMaterial.Soil ||
                 block.BlockMaterial == EnumBlockMaterial.Gravel ||
                 block.BlockMaterial == EnumBlockMaterial.Sand ||
                 block.BlockMaterial == EnumBlockMaterial.Snow);

            if (isLooseSurface)
            {
                // Soil falls through to dirt.
                string surface = block.BlockMaterial switch
                {
                    EnumBlockMaterial.Gravel => "gravel",
                    EnumBlockMaterial.Sand   => "sand",
                    EnumBlockMaterial.Snow   => "snow",
                    _                        => "dirt"
                };

                // Dirt has four sound variants and the others have two; Next(n)+1 gives 1 to n, so
                // sand with Next returning 1 gives shovelsand2.
                int variantCount = surface == "dirt" ? 4 : 2;
                int variant = capi.World.Rand.Next(variantCount) + 1;

                overrideSound = new AssetLocation($"immersivemining:sounds/shovel/shovel{surface}{variant}");

                // The block's sound set is swapped for a clone with no generic hit sound and no
                // shovel entry in ByTool, and the original object is kept to put back. A block
                // with no sounds keeps none, and nothing is restored.
                savedSounds = block.Sounds;
                if (savedSounds != null)
                {
                    block.Sounds = savedSounds.Clone();
                    block.Sounds.Hit = null;
                    if (block.Sounds.ByTool != null)
                    {
                        block.Sounds.ByTool.Remove(EnumTool.Shovel);
                    }
                    restoreSoundsOnNextTick = true;
                }
            }
            else
            {
                // Otherwise the sound is the block's shovel hit sound or its generic hit sound, or
                // null when there is no block.
                overrideSound = block?.Sounds?.GetHitSound(EnumTool.Shovel) ?? block?.Sounds?.Hit;
            }

            DamageGate.ArmForImpact(capi.World.Player.Entity.EntityId);

            // The impact is sent only when both a sound and a selection exist, so a non-loose
            // block with no hit sounds sends nothing.
            if (overrideSound != null && sel != null) DurabilityHelper.SendImpact(EnumTool.Shovel, sel, overrideSound.ToShortString());

            DamageGate.ArmForImpact(capi.World.Player.Entity.EntityId);

            if (restoreSoundsOnNextTick && savedSounds != null)
            {
                // A zero-delay callback puts the saved sound set back on the same block, so the
                // clone lasts only until the callback runs.
                capi.Event.RegisterCallback(_ => block.Sounds = savedSounds, 0);
            }

            if (block != null && sel != null)
            {
                SpawnHitParticles(block, sel);
            }
        }

        void RemoveAllShovelTriggers(AnimationManager mgr)
        {
            if (mgr == null) return;
            mgr.Triggers?.RemoveAll(t => IsShovelAnim(t.Animation));
        }

        /// <summary>
        /// Spawns 16 bursts at the hit point, pushed 0.03 out along the face normal; each burst has
        /// its own random block colour and is aimed back toward the player's eyes.
        /// </summary>
        void SpawnHitParticles(Block block, BlockSelection sel)
        {
            double x = sel.Position.X + sel.HitPosition.X;
            double y = sel.Position.InternalY + sel.HitPosition.Y;
            double z = sel.Position.Z + sel.HitPosition.Z;
            BlockFacing face = sel.Face ?? BlockFacing.UP;
            Vec3f faceNormal = face.Normalf;
            x += faceNormal.X * 0.03;
            y += faceNormal.Y * 0.03;
            z += faceNormal.Z * 0.03;

            IClientPlayer player = capi.World.Player;

            // Unit vector from the hit point to the eye. If the eye is under 0.0001 away it
            // becomes straight up, and without a player entity the face normal is used.
            Vec3f toPlayer;
            if (player?.Entity != null)
            {
                Vec3d eye = player.Entity.SidedPos.XYZ.AddCopy(player.Entity.LocalEyePos);
                toPlayer = new Vec3f((float)(eye.X - x), (float)(eye.Y - y), (float)(eye.Z - z));
                float len = toPlayer.Length();
                if (len < 0.0001f) toPlayer = new Vec3f(0, 1, 0);
                else { toPlayer.X /= len; toPlayer.Y /= len; toPlayer.Z /= len; }
            }
            else
            {
                toPlayer = new Vec3f(faceNormal.X, faceNormal.Y, faceNormal.Z);
            }

            // Horizontal right-hand vector from yaw: forward is (sin yaw, 0, cos yaw) and right is
            // (f.Z, 0, -f.X). Yaw 0 gives forward (0,0,1) and right (1,0,0); without a player the
            // vector stays zero.
            Vec3f right = new Vec3f(0, 0, 0);
            if (player?.Entity != null)
            {
                float yaw = player.Entity.SidedPos.Yaw;
                Vec3f f = new Vec3f((float)Math.Sin(yaw), 0f, (float)Math.Cos(yaw));
                float l2 = f.Length();
                if (l2 > 0.0001f)
                {
                    f.X /= l2; f.Z /= l2;
                    right = new Vec3f(f.Z, 0f, -f.X);
                }
            }

            // Base velocity is 3.5 toward the player, 1.5 to the right and 2 up; for example,
            // toPlayer (0,0,1) and right (1,0,0) give (1.5, 2, 3.5), plus up to (0.6, 0.78, 0.6).
            Vec3f minVel = new Vec3f(toPlayer.X * 3.5f + right.X * 1.5f, toPlayer.Y * 3.5f + 2.0f + right.Y * 1.5f, toPlayer.Z * 3.5f + right.Z * 1.5f);
            Vec3f addVel = new Vec3f(0.6f, 0.78f, 0.6f);

            // Half the jitter is subtracted so the spawn box centres on the hit point.
            Vec3d spawnPos = new Vec3d(x - 0.05, y - 0.02, z - 0.05);
            Vec3d sizeJitter = new Vec3d(0.1, 0.04, 0.1);

            // Each burst has 15/8 plus up to 35/8 extra particles, roughly 1.9 to 6.25.
            float qtyMin = 15f / 8f;
            float qtyAdd = 35f / 8f;

            for (int i = 0; i < 16; i++)
            {
                int color = block.GetRandomColor(capi, sel.Position, face);
                // A colour of 0 or -1 becomes all ones, then alpha is forced to 0xFF so the
                // particles are opaque.
                if (color == 0 || color == -1) color = unchecked((int)0xFFFFFFFF);
                color = (color & 0x00FFFFFF) | unchecked((int)0xFF000000);

                SimpleParticleProperties particles = new SimpleParticleProperties
                {
                    MinQuantity = qtyMin,
                    AddQuantity = qtyAdd,
                    MinPos = spawnPos,
                    AddPos = sizeJitter,
                    MinVelocity = minVel,
                    AddVelocity = addVel,
                    LifeLength = 0.50f,
                    addLifeLength = 0.25f,
                    GravityEffect = 1.0f,
                    MinSize = 0.2f,
                    MaxSize = 1.5f,
                    ParticleModel = EnumParticleModel.Cube,
                    WithTerrainCollision = true,
                    Color = color,
                    ClimateColorMap = null,
                    SeasonColorMap = null,
                    SelfPropelled = false,
                    WindAffectednes = 0f,
                    Bounciness = 0.5f,
                };

                capi.World.SpawnParticles(particles);
            }
        }

        /// <summary>
        /// Unhooks the slot change, every start handler, and the tick listener if one was
        /// registered.
        /// </summary>
        public void Dispose()
        {
            capi.Event.BeforeActiveSlotChanged -= OnBeforeSlotChanged;
            _unsubscribe.ForEach(unsubscribe => unsubscribe());
            if (_tickId != 0) capi.Event.UnregisterGameTickListener(_tickId);
        }
    }
}
