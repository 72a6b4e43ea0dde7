/*
 * Drives client-side effects for a knife cut animation, which can have several impacts per swing.
 * The start handler picks up a cut on the camera-matching animation manager, and each game tick
 * plays one impact for every configured shake frame the animation passes. Each impact shakes the
 * camera, swaps the targeted block's sounds for a muted clone for a moment, and reports the hit
 * with a custom knife sound through DurabilityHelper.SendImpact. It also draws a short line of
 * particles. KnifeConfig.DurabilityPerHit is overwritten by reflection so only the first impact of
 * a swing carries the configured value and later ones carry 0; every reset writes the original
 * back.
 */
using ImmersiveMining;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Systems
{
    public sealed class Knife : IDisposable
    {
        private readonly ICoreClientAPI capi;
        private readonly AnimationManager animMgr;
        private readonly AnimationManager tpMgr;
        private readonly AnimationManager fpSelfMgr;
        /// <summary>
        /// Frames at which impacts play, consumed in array order; a swing plays at most one impact
        /// per entry.
        /// </summary>
        private readonly float[] _shakeFrames;
        private readonly float _shakeAmount;
        /// <summary>
        /// Impacts still allowed in this swing. A value equal to _shakeFrames.Length means none has
        /// played yet, which is how the first hit is recognised.
        /// </summary>
        private int _hitsRemaining;
        /// <summary>
        /// Index of the next shake frame the tick waits for.
        /// </summary>
        private int _nextImpactIndex = 0;
        /// <summary>
        /// -1 means there is no baseline yet.
        /// </summary>
        private int _lastIter = -1;
        private float _lastFrame = 0f;
        private long _tickId = 0;
        private bool _callbacksRegistered;
        private string _registeredAnim;
        private AnimationManager _activeMgr;
        private string _activeAnim;
        private bool _suppressAfterSlotChange = false;
        /// <summary>
        /// The clone PlayOneHit last installed on a block, used to tell an installed clone apart
        /// from a block's own sounds.
        /// </summary>
        private BlockSounds _mutedSounds;
        private readonly List<Action> _unsubscribe = new();

        /// <summary>
        /// Reflection handle to the static non-public field behind KnifeConfig.DurabilityPerHit, so
        /// this class can overwrite the value the property returns.
        /// </summary>
        private static readonly FieldInfo DurabilityField = typeof(KnifeConfig).GetField(
            "<DurabilityPerHit>k__BackingField",
            BindingFlags.Static | BindingFlags.NonPublic
        );
        /// <summary>
        /// Captured once when Knife's statics initialise, before any write here; every reset
        /// restores this value.
        /// </summary>
        private static readonly int OrigDurability = KnifeConfig.DurabilityPerHit;

        private const string LogPrefix = "[ImmersiveMining/Knife]";

        private static bool IsKnifeAnim(string anim) =>
            anim.Equals("knifecut", StringComparison.OrdinalIgnoreCase)
         || anim.Equals("knifecutnew", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Throws on a null api. It reads the player entity immediately and registers a listener
        /// that runs on every tick, so Dispose is needed to detach it.
        /// </summary>
        public Knife(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));
            animMgr = capi.World.Player.Entity.AnimManager;
            _shakeFrames = KnifeConfig.ShakeFrames;
            _shakeAmount = KnifeConfig.ShakeAmount;
            var pl = api.World.Player.Entity;
            tpMgr = pl?.TpAnimManager;
            fpSelfMgr = pl?.SelfFpAnimManager;

            Subscribe(animMgr);
            Subscribe(tpMgr);
            Subscribe(fpSelfMgr);

            capi.Event.BeforeActiveSlotChanged += OnBeforeSlotChanged;
            _tickId = capi.Event.RegisterGameTickListener(OnClientTick, 0);
        }

        /// <summary>
        /// Resets swing state and durability, clears the player's DamageGate entry and strips knife
        /// triggers from all three managers before setting suppression.
        /// </summary>
        private EnumHandling OnBeforeSlotChanged(ActiveSlotChangeEventArgs e)
        {
            ResetState();
            DamageGate.ClearFor(capi.World.Player.Entity.EntityId);
            RemoveAllKnifeTriggers(animMgr);
            RemoveAllKnifeTriggers(tpMgr);
            RemoveAllKnifeTriggers(fpSelfMgr);

            // Enter suppression window.
            // OnClientTick will detect the new swing and clear this flag.
            _suppressAfterSlotChange = true;

            return EnumHandling.PassThrough;
        }

        private void Subscribe(AnimationManager mgr)
        {
            if (mgr == null) return;
            bool Handler(ref AnimationMetaData meta, ref EnumHandling h) => HandleStart(mgr, ref meta, ref h);
            mgr.OnStartAnimation += Handler;
            _unsubscribe.Add(() => mgr.OnStartAnimation -= Handler);
        }

        /// <summary>
        /// Applies the same filters as the axe: the manager must match the camera mode, the
        /// animation must not already be registered, and the state must exist at frame 0.1 or
        /// below. When a start is accepted, it resets the impact index and count for a full swing,
        /// opens a DamageGate swing and restores full durability for the first impact.
        /// </summary>
        private bool HandleStart(AnimationManager senderMgr, ref AnimationMetaData meta, ref EnumHandling handling)
        {
            if (!IsKnifeAnim(meta.Animation)) return true;

            bool isFP = capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;
            if (isFP)
            {
                if (!ReferenceEquals(senderMgr, fpSelfMgr)) return true;
            }
            else
            {
                if (ReferenceEquals(senderMgr, fpSelfMgr)) return true;
            }

            // Skip if this exact anim already has a callback registered.
            if (_callbacksRegistered && _registeredAnim == meta.Animation)
                return true;

            RunningAnimation animCheck = senderMgr.GetAnimationState(meta.Animation);
            if (animCheck == null) return true;
            if (animCheck.CurrentFrame > 0.1f) return true;

            _activeMgr = senderMgr;
            _activeAnim = meta.Animation;

            // Knife triggers on the sender are removed, so impact timing comes from frame sampling
            // in the tick.
            senderMgr.Triggers?.RemoveAll(t => IsKnifeAnim(t.Animation));

            _callbacksRegistered = true;
            _registeredAnim = meta.Animation;
            _lastIter = animCheck.Iterations;
            _lastFrame = animCheck.CurrentFrame;
            _nextImpactIndex = 0;
            _hitsRemaining = _shakeFrames.Length;
            _suppressAfterSlotChange = false;
            // new swing: allow a single damage hit from this activation
            DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
            DurabilityField.SetValue(null, OrigDurability);

            return true;
        }

        /// <summary>
        /// On each tick this finds the running cut and resets everything if none runs. It then
        /// handles suppression, restarts the impact sequence on a new iteration, and plays every
        /// shake frame passed since the previous sample.
        /// </summary>
        private void OnClientTick(float dt)
        {
            // Prefer the cached active manager (set when the start anim
            // handler ran) so we always query the same manager Start used.
            if (!TryGetState(out AnimationManager curMgr, out string curAnim, out RunningAnimation state))
            {
                ResetState();
                return;
            }

            // Keep tracking iteration/frame samples while suppressed.
            // Otherwise _lastIter/_lastFrame would go stale and the tick loop
            // would immediately detect "iterChanged" / "frameReset" as a
            // fresh swing.
            if (_suppressAfterSlotChange || !IsHoldingKnife())
            {
                // If suppression is still set, check whether we've started
                // a genuinely new swing.
                if (_suppressAfterSlotChange && IsHoldingKnife())
                {
                    bool iterChanged  = _lastIter >= 0 && state.Iterations > _lastIter;
                    bool frameJumped  = _lastIter >= 0 && state.CurrentFrame < _lastFrame;
                    // frameReset needs no baseline, so a cut sampled at frame 0.1 or below ends
                    // suppression on the first tick the knife is held.
                    bool frameReset   = state.CurrentFrame <= 0.1f;
                    if (iterChanged || frameJumped || frameReset)
                    {
                        _suppressAfterSlotChange = false;
                        _nextImpactIndex = 0;
                        _hitsRemaining = _shakeFrames.Length;
                        DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
                        DurabilityField.SetValue(null, OrigDurability);
                    }
                }

                _lastIter = state.Iterations;
                _lastFrame = state.CurrentFrame;
                return;
            }

            int curIter = state.Iterations;
            float curFrame = state.CurrentFrame;

            // On a new iteration the frame baseline also moves to the current frame, so nothing
            // fires on this first sample: Crossed(f, f, thr) would need f < thr and f >= thr at
            // once.
            if (curIter != _lastIter)
            {
                _lastIter = curIter;
                _lastFrame = curFrame;
                _nextImpactIndex = 0;
                _hitsRemaining = _shakeFrames.Length;
                DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
                DurabilityField.SetValue(null, OrigDurability);
            }

            // The loop stops at the first threshold not yet crossed, so entries are reached in
            // array order and one tick can fire several. With frames {5, 12}, going from 4 to 13
            // plays two impacts and leaves the index at 2, while going from 4 to 8 plays one.
            while (_nextImpactIndex < _shakeFrames.Length &&
                   Crossed(_lastFrame, curFrame, _shakeFrames[_nextImpactIndex]))
            {
                PlayOneHit();
                _nextImpactIndex++;
            }

            _lastFrame = curFrame;
        }

        /// <summary>
        /// True only for forward movement from below thr to at or above it; a wrap back to an early
        /// frame never counts.
        /// </summary>
        private static bool Crossed(float prev, float cur, float thr)
            => cur >= prev && prev < thr && cur >= thr;

        /// <summary>
        /// Searches the cached manager, then the camera-matching one, the other camera manager, and
        /// the general one, trying the cached name first in each. The first running state found is
        /// cached; on failure the state is null and the method returns false.
        /// </summary>
        private bool TryGetState(out AnimationManager mgr, out string anim, out RunningAnimation state)
        {
            string[] candidates = _activeAnim != null
                ? new[] { _activeAnim, "knifecutnew", "knifecut" }
                : new[] { "knifecutnew", "knifecut" };

            bool isFP = capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;
            AnimationManager[] mgrs = new[] { _activeMgr, isFP ? fpSelfMgr : tpMgr, isFP ? tpMgr : fpSelfMgr, animMgr };
            foreach (var m in mgrs)
            {
                if (m == null) continue;
                foreach (var a in candidates)
                {
                    RunningAnimation s = m.GetAnimationState(a);
                    if (s != null)
                    {
                        mgr = m;
                        anim = a;
                        state = s;
                        _activeMgr = m;
                        _activeAnim = a;
                        return true;
                    }
                }
            }
            mgr = animMgr;
            anim = "knifecutnew";
            state = null;
            return false;
        }

        /// <summary>
        /// Any null along the chain yields null, which does not equal Knife, so the method returns
        /// false.
        /// </summary>
        private bool IsHoldingKnife()
        {
            var slot = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            return slot?.Itemstack?.Collectible?.Tool == EnumTool.Knife;
        }

        /// <summary>
        /// Plays one impact while hits remain and a knife is held; every call that gets past the
        /// guards uses up one of the remaining hits.
        /// </summary>
        private void PlayOneHit()
        {
            if (!IsHoldingKnife()) return;
            if (_hitsRemaining <= 0) return;

            // The check runs before the decrement, so only the impact taken at the full count gets
            // the original durability below.
            bool isFirstHit = _hitsRemaining == _shakeFrames.Length;
            _hitsRemaining--;

            capi.World.AddCameraShake(_shakeAmount);

            var pl = capi.World.Player;
            var sel = pl?.CurrentBlockSelection;
            var block = sel != null
                ? capi.World.BlockAccessor.GetBlock(sel.Position)
                : null;

            // Fire the custom sfx directly (bypasses tool-sound lookup)
            var knifeSound = new AssetLocation("immersivemining:sounds/knife/knifecut");
            BlockSounds saved = null;
            bool muted = false;
            // The block's sounds are swapped for a clone with the generic hit and knife-specific
            // sounds removed, so only the custom knife sound plays for this impact. A later hit in
            // the same tick finds the clone still in place and leaves it to the first restore.
            if (block?.Sounds != null && block.Sounds != _mutedSounds)
            {
                saved = block.Sounds;
                block.Sounds = _mutedSounds = saved.Clone();
                block.Sounds.Hit = null;
                block.Sounds.ByTool?.Remove(EnumTool.Knife);
                muted = true;
            }

            // Zero out durability on non-first hits.
            DurabilityField.SetValue(null, isFirstHit ? OrigDurability : 0);

            // Arm the outbound damage gate for this impact frame.
            DamageGate.ArmForImpact(capi.World.Player.Entity.EntityId);
            // SendImpact runs only with a block selected, and always passes the custom knife
            // sound's short name.
            if (sel != null)
                DurabilityHelper.SendImpact(EnumTool.Knife, sel, knifeSound.ToShortString());

            if (muted)
            {
                // The block's own sounds are restored through a zero-delay callback rather than
                // inline; the closure keeps the block and saved sounds from this call.
                capi.Event.RegisterCallback((float _) => block.Sounds = saved, 0);
            }

            if (block != null && sel != null)
                SpawnHitParticles(block, sel);
        }

        /// <summary>
        /// Clears all swing state and restores durability, leaving the damage gate to other tools;
        /// used on slot change and when no cut animation is running.
        /// </summary>
        private void ResetState()
        {
            _hitsRemaining = 0;
            _callbacksRegistered = false;
            _registeredAnim = null;
            _activeMgr = null;
            _activeAnim = null;
            _lastIter = -1;
            _lastFrame = 0f;
            _nextImpactIndex = 0;
            DurabilityField.SetValue(null, OrigDurability);
        }

        /// <summary>
        /// Removes knife-cut triggers from a manager, skipping a null manager or a null list.
        /// </summary>
        private static void RemoveAllKnifeTriggers(AnimationManager mgr)
        {
            if (mgr == null) return;
            mgr.Triggers?.RemoveAll(t => IsKnifeAnim(t.Animation));
        }

        /// <summary>
        /// Draws a straight line of six particle spawns across the hit face, staggered in time. The
        /// line direction, sideways, lies in the face plane, and the particles have no velocity or
        /// gravity, so they stay on the line.
        /// </summary>
        private void SpawnHitParticles(Block block, BlockSelection sel)
        {
            // Face-normal unit vector
            Vec3f n = sel.Face.Normalf;
            // Reference "up" that is not parallel to the face normal
            Vec3f refUp = new Vec3f(0f, 1f, 0f);
            Vec3f sideways;
            // An absolute n.Y below 0.999 means a side face, where cross(n, up) is non-zero.
            if (Math.Abs(n.Y) < 0.999f)
            {
                // General case: refUp + cross(n, refUp)
                Vec3f cross = new Vec3f(
                    n.Y * refUp.Z - n.Z * refUp.Y,
                    n.Z * refUp.X - n.X * refUp.Z,
                    n.X * refUp.Y - n.Y * refUp.X
                );
                // For a north face, n = (0, 0, -1) gives cross = (1, 0, 0), so sideways = (1, 1,
                // 0), which normalizes to about (0.707, 0.707, 0): a diagonal across the face.
                sideways = new Vec3f(refUp.X + cross.X, refUp.Y + cross.Y, refUp.Z + cross.Z);
            }
            else
            {
                // Face is nearly horizontal (top/bottom face) — use player look
                // direction projected onto the face plane. The knife cuts along
                // the player's facing direction, so the cut line should follow that.
                double yawRad = capi.World.Player.Entity.SidedPos.Yaw;
                Vec3f playerFwd = new Vec3f(
                    (float)Math.Sin(yawRad), 0f, (float)Math.Cos(yawRad));
                Vec3f playerRight = new Vec3f(playerFwd.Z, 0f, -playerFwd.X);
                // At yaw 0, forward is (0, 0, 1) and right is (1, 0, 0), so on a top face sideways
                // = (1, 0, 1), about (0.707, 0, 0.707) after normalizing. A bottom face negates
                // the right component.
                sideways = n.Y > 0f
                    ? new Vec3f(playerRight.X + playerFwd.X, playerRight.Y + playerFwd.Y, playerRight.Z + playerFwd.Z)
                    : new Vec3f(-playerRight.X + playerFwd.X, -playerRight.Y + playerFwd.Y, -playerRight.Z + playerFwd.Z);
                // Subtracts the component of sideways along n, which keeps it in the face plane.
                float dDot = sideways.Dot(n);
                sideways.X -= n.X * dDot; sideways.Y -= n.Y * dDot; sideways.Z -= n.Z * dDot;
            }
            sideways.Normalize();

            // Block center + hit position + face-outward offset (avoids sitting inside block)
            double cx = sel.Position.X + sel.HitPosition.X + n.X * 0.03;
            double cy = sel.Position.InternalY + sel.HitPosition.Y + n.Y * 0.03;
            double cz = sel.Position.Z + sel.HitPosition.Z + n.Z * 0.03;
            // face is used only for the color lookup below.
            BlockFacing face = sel.Face ?? BlockFacing.UP;

            // Enough particles to form a clearly visible straight cut line
            const int burstCount = 6;
            // Spawn i runs i * 20 ms later, so the line fills in from 0 to 100 ms. idx copies the
            // loop variable so each callback keeps its own index.
            for (int i = 0; i < burstCount; i++)
            {
                int idx = i;
                capi.Event.RegisterCallback((float _) =>
                {
                    // Offsets are centred on the hit point: (idx - 2.5) * 0.06 gives -0.15, -0.09,
                    // -0.03, 0.03, 0.09 and 0.15 along sideways.
                    float along = (idx - (burstCount - 1) / 2f) * 0.06f;

                    var pos = new Vec3d(
                        cx + sideways.X * along,
                        cy + sideways.Y * along,
                        cz + sideways.Z * along
                    );

                    // Colors 0 and -1 fall back to white, and alpha is then forced opaque.
                    int rawColor = block.GetRandomColor(capi, sel.Position, face, -1);
                    if (rawColor == 0 || rawColor == -1) rawColor = unchecked((int)0xFFFFFFFF);
                    int color = (rawColor & 0x00FFFFFF) | unchecked((int)0xFF000000);

                    // Zero velocity and gravity keep each particle where it spawned for a life
                    // length of 0.25 plus up to 0.1.
                    var parts = new SimpleParticleProperties
                    {
                        MinQuantity   = 1f,
                        AddQuantity   = 1f,
                        MinPos        = pos,
                        AddPos        = Vec3d.Zero,
                        MinVelocity   = Vec3f.Zero,
                        AddVelocity   = Vec3f.Zero,
                        LifeLength    = 0.25f,
                        addLifeLength = 0.1f,
                        GravityEffect = 0.0f,
                        MinSize       = 0.2f,
                        MaxSize       = 0.5f,
                        ParticleModel = EnumParticleModel.Cube,
                        WithTerrainCollision = true,
                        Color         = color,
                        ClimateColorMap = null,
                        SeasonColorMap  = null,
                        Bounciness      = 0.05f,
                    };
                    capi.World.SpawnParticles(parts);
                }, idx * 20);
            }
        }

        /// <summary>
        /// Detaches every handler and the tick listener, then writes the original durability back
        /// so the static config is not left at 0.
        /// </summary>
        public void Dispose()
        {
            capi.Event.BeforeActiveSlotChanged -= OnBeforeSlotChanged;
            _unsubscribe.ForEach(unsubscribe => unsubscribe());
            if (_tickId != 0) capi.Event.UnregisterGameTickListener(_tickId);
            DurabilityField.SetValue(null, OrigDurability); // safety net
        }
    }
}
