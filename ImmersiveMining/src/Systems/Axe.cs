/*
 * Drives client-side effects for an axe chop animation. It watches the player's animation managers
 * for a chop start, samples that animation every game tick, and plays one impact when the frame
 * passes the configured shake frame. An impact shakes the camera, reports the hit with the
 * targeted block's hit sound through DurabilityHelper.SendImpact, and spawns block-colored
 * particles. The start handler, the tick and the slot-change handler share the armed flag and the
 * last iteration and frame samples. A hotbar slot change clears them and suppresses impacts until
 * the tick sees a fresh swing, and Dispose detaches every handler and the tick listener.
 */
using ImmersiveMining;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Systems
{
    public class Axe : IDisposable
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// The player's general, third-person and first-person-self animation managers; the latter
        /// two may be null, and every use skips a null manager.
        /// </summary>
        private readonly AnimationManager animMgr;
        private readonly AnimationManager tpMgr;
        private readonly AnimationManager fpSelfMgr;
        /// <summary>
        /// Frame of the chop animation at which the single impact plays, read once from AxeConfig
        /// at construction.
        /// </summary>
        private readonly float _shakeFrame;
        private readonly float _shakeAmount;
        /// <summary>
        /// -1 means there is no baseline yet, so the tick treats any iteration count it sees as
        /// different.
        /// </summary>
        private int _lastIter = -1;
        private float _lastFrame = 0f;
        /// <summary>
        /// True from a swing start until PlayOneHit consumes it, so each iteration yields at most
        /// one impact.
        /// </summary>
        private bool _hitArmed;
        private long _tickId = 0;
        /// <summary>
        /// Together with _registeredAnim, this makes HandleStart ignore repeated start events for
        /// the chop already tracked, until an impact or a slot change clears it.
        /// </summary>
        private bool _callbackRegistered;
        private string _registeredAnim;
        /// <summary>
        /// Manager and animation name where the chop was last found; TryGetState checks these
        /// first.
        /// </summary>
        private AnimationManager _activeMgr;
        private string _activeAnim;
        /// <summary>
        /// Set by a slot change; while it is set, the tick keeps sampling frames but plays no
        /// impact.
        /// </summary>
        private bool _suppressAfterSlotChange = false;
        /// <summary>
        /// Holds one detach action per subscribed manager; Dispose runs them all.
        /// </summary>
        private readonly List<Action> _unsubscribe = new();

        private const string LogPrefix = "[ImmersiveMining/Axe]";

        /// <summary>
        /// Both chop animation names are matched case-insensitively.
        /// </summary>
        private static bool IsAxeAnim(string anim) =>
            anim.Equals("axechopnew", StringComparison.OrdinalIgnoreCase)
         || anim.Equals("axechop", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the player entity immediately, so the client player must exist when this is
        /// constructed. An interval of 0 makes OnClientTick run every game tick.
        /// </summary>
        public Axe(ICoreClientAPI api)
        {
            capi = api;
            animMgr = capi.World.Player.Entity.AnimManager;
            _shakeFrame = AxeConfig.ShakeFrame;
            _shakeAmount = AxeConfig.ShakeAmount;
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
        /// The local function captures mgr so HandleStart knows which manager raised the event. The
        /// stored detach action removes this same handler.
        /// </summary>
        private void Subscribe(AnimationManager mgr)
        {
            if (mgr == null) return;
            bool Handler(ref AnimationMetaData meta, ref EnumHandling h) => HandleStart(mgr, ref meta, ref h);
            mgr.OnStartAnimation += Handler;
            _unsubscribe.Add(() => mgr.OnStartAnimation -= Handler);
        }

        /// <summary>
        /// Drops the tracked swing, strips axe triggers from all three managers and clears the
        /// player's DamageGate entry, then enters suppression. PassThrough lets the slot change
        /// itself go ahead.
        /// </summary>
        private EnumHandling OnBeforeSlotChanged(ActiveSlotChangeEventArgs e)
        {
            _hitArmed = false;
            _callbackRegistered = false;
            _registeredAnim = null;
            _activeMgr = null;
            _activeAnim = null;
            _lastIter = -1;
            _lastFrame = 0f;
            Clean(tpMgr);
            Clean(fpSelfMgr);
            Clean(animMgr);
            _suppressAfterSlotChange = true;
            DamageGate.ClearFor(capi.World.Player.Entity.EntityId);
            return EnumHandling.PassThrough;
        }

        /// <summary>
        /// Accepts a chop start only from the manager that matches the camera mode: in first person
        /// only fpSelfMgr, otherwise any manager except fpSelfMgr. It also ignores a start while
        /// that same animation is registered, or when its state is missing or already past frame
        /// 0.1. Every path returns true and leaves handling untouched.
        /// </summary>
        private bool HandleStart(AnimationManager senderMgr, ref AnimationMetaData meta, ref EnumHandling handling)
        {
            if (!IsAxeAnim(meta.Animation)) return true;

            bool isFP = capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;
            if (isFP)
            {
                if (!ReferenceEquals(senderMgr, fpSelfMgr)) return true;
            }
            else
            {
                if (ReferenceEquals(senderMgr, fpSelfMgr)) return true;
            }

            if (_callbackRegistered && _registeredAnim == meta.Animation)
                return true;

            RunningAnimation animCheck = senderMgr.GetAnimationState(meta.Animation);
            if (animCheck == null) return true;
            if (animCheck.CurrentFrame > 0.1f) return true;

            _activeMgr = senderMgr;
            _activeAnim = meta.Animation;

            // Axe triggers on the sender are removed, so impact timing comes from the tick's frame
            // sampling.
            senderMgr.Triggers?.RemoveAll(t => IsAxeAnim(t.Animation));

            _hitArmed = true;
            _callbackRegistered = true;
            _registeredAnim = meta.Animation;
            // The current samples become the baseline, so the next tick does not mistake this
            // start for an iteration change.
            _lastIter = animCheck.Iterations;
            _lastFrame = animCheck.CurrentFrame;
            // new swing: any previously-suppressed detection is obsolete
            _suppressAfterSlotChange = false;
            // new swing: allow a single damage hit from this activation
            DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
            return true;
        }

        /// <summary>
        /// On each tick this finds the running chop and clears all tracking if none runs. It then
        /// handles suppression, re-arms on a new iteration, and plays the impact when the frame
        /// crosses _shakeFrame.
        /// </summary>
        private void OnClientTick(float dt)
        {
            // Prefer the cached active manager (set when the start anim
            // handler ran) so we always query the same manager Start used.
            if (!TryGetState(out AnimationManager curMgr, out string curAnim, out RunningAnimation state))
            {
                _hitArmed = false;
                _activeMgr = null;
                _activeAnim = null;
                _lastIter = -1;
                _lastFrame = 0f;
                return;
            }

            // While we are in suppression, we must NOT fire callbacks even if
            // the animation state appears to advance — but we MUST keep
            // tracking _lastIter / _lastFrame so that when the user
            // swings again, detection works.
            if (_suppressAfterSlotChange || !IsHoldingAxe())
            {
                // If suppression is still set, check whether we've started
                // a genuinely new swing.
                if (_suppressAfterSlotChange && IsHoldingAxe())
                {
                    // Any of these signals means a fresh swing started after the slot change: a
                    // higher iteration count, the frame moving backwards, or a frame at the start.
                    // The first sample only sets the baseline.
                    bool iterChanged  = _lastIter >= 0 && state.Iterations > _lastIter;
                    bool frameJumped  = _lastIter >= 0 && state.CurrentFrame < _lastFrame;
                    // frameReset needs no baseline, so a chop sampled at frame 0.1 or below ends
                    // suppression on the first tick the axe is held.
                    bool frameReset   = state.CurrentFrame <= 0.1f;
                    if (iterChanged || frameJumped || frameReset)
                    {
                        _suppressAfterSlotChange = false;
                        _hitArmed = true;
                        DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
                    }
                }

                _lastIter = state.Iterations;
                _lastFrame = state.CurrentFrame;
                return;
            }

            int curIter = state.Iterations;
            float curFrame = state.CurrentFrame;

            // A new iteration count means the looping chop started over, so one impact is re-armed
            // and a new DamageGate swing opens. _lastFrame keeps the old frame: for example, 28
            // followed by 2 fails Crossed on this tick, and the next tick compares from 2.
            if (curIter != _lastIter)
            {
                _lastIter = curIter;
                _hitArmed = true;
                DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
            }

            // With _shakeFrame 12, frames 10 then 13 play the impact; frames 13 then 15 do not,
            // because the previous frame was already past 12.
            if (_hitArmed && Crossed(_lastFrame, curFrame, _shakeFrame))
            {
                PlayOneHit();
            }

            _lastFrame = curFrame;
        }

        /// <summary>
        /// True only when the frame moved forward, or stayed, from below thr to at or above it. A
        /// wrap from a late frame back to an early one never counts.
        /// </summary>
        private static bool Crossed(float prev, float cur, float thr)
            => cur >= prev && prev < thr && cur >= thr;

        /// <summary>
        /// Searches the cached manager, then the camera-matching one, then the other camera
        /// manager, then the general one. Within each manager the cached animation name is tried
        /// first. The first running state found is cached for the next tick; on failure the out
        /// values are animMgr, the newer chop name and a null state.
        /// </summary>
        private bool TryGetState(out AnimationManager mgr, out string anim, out RunningAnimation state)
        {
            string[] candidates = _activeAnim != null
                ? new[] { _activeAnim, "axechopnew", "axechop" }
                : new[] { "axechopnew", "axechop" };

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
            anim = "axechopnew";
            state = null;
            return false;
        }

        /// <summary>
        /// Any null along the chain yields null, which does not equal Axe, so the method returns
        /// false.
        /// </summary>
        private bool IsHoldingAxe()
        {
            var slot = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            return slot?.Itemstack?.Collectible?.Tool == EnumTool.Axe;
        }

        /// <summary>
        /// Plays at most one impact per armed swing, and only with an axe in hand. Clearing the
        /// registration lets HandleStart accept the next chop start.
        /// </summary>
        private void PlayOneHit()
        {
            if (!IsHoldingAxe()) return;
            if (!_hitArmed) return;
            _hitArmed = false;
            _callbackRegistered = false;
            _registeredAnim = null;

            capi.World.AddCameraShake(_shakeAmount);

            var pl = capi.World.Player;
            var sel = pl?.CurrentBlockSelection;
            var block = sel != null
                ? capi.World.BlockAccessor.GetBlock(sel.Position)
                : null;

            // Prefers the block's axe-specific hit sound, then its generic hit sound. The result
            // is null when no block is targeted or neither sound exists.
            AssetLocation targetSound =
                block?.Sounds?.GetHitSound(EnumTool.Axe)
             ?? block?.Sounds?.Hit;

            // DamageGate is armed even with no block selected. SendImpact runs only with a
            // selection and passes the sound's short string, or null when there is no sound.
            DamageGate.ArmForImpact(capi.World.Player.Entity.EntityId);
            if (sel != null)
            {
                if (targetSound != null)
                    DurabilityHelper.SendImpact(
                        EnumTool.Axe, sel, targetSound.ToShortString());
                else
                    DurabilityHelper.SendImpact(EnumTool.Axe, sel, null);
            }

            if (block != null && sel != null)
            {
                SpawnHitParticles(block, sel);
            }
        }

        /// <summary>
        /// Spawns 12 bursts at the hit point, each with MinQuantity 2.5 and AddQuantity about 0.83,
        /// and each tinted with a fresh random color of the hit face.
        /// </summary>
        private void SpawnHitParticles(Block block, BlockSelection sel)
        {
            double cx = sel.Position.X + sel.HitPosition.X;
            double cy = sel.Position.InternalY + sel.HitPosition.Y;
            double cz = sel.Position.Z + sel.HitPosition.Z;
            // A missing face falls back to UP, whose normal then sets both the offset and the
            // velocity.
            BlockFacing face = sel.Face ?? BlockFacing.UP;

            Vec3f n = face.Normalf;
            // The position moves 0.03 along the face normal so particles start just outside the
            // block surface.
            cx += n.X * 0.03;
            cy += n.Y * 0.03;
            cz += n.Z * 0.03;

            var pos = new Vec3d(cx, cy, cz);
            // Velocity pushes 1.2 outward along only the horizontal part of the normal. A top or
            // bottom face gets no outward push, only the random spread from pVar.
            var pvel = new Vec3f(n.X * 1.2f, 0f, n.Z * 1.2f);
            var pVar = new Vec3f(0.8f, 1.0f, 0.8f);

            const float minQty = 2.5f;
            const float addQty = 0.8333333f;

            for (int i = 0; i < 12; i++)
            {
                int rawColor = block.GetRandomColor(capi, sel.Position, face, -1);
                // Colors 0 and -1 fall back to white, and the alpha byte is then forced opaque;
                // for example, 0x00336699 becomes 0xFF336699.
                if (rawColor == 0 || rawColor == -1) rawColor = unchecked((int)0xFFFFFFFF);
                int color = (rawColor & 0x00FFFFFF) | unchecked((int)0xFF000000);

                var parts = new SimpleParticleProperties
                {
                    MinQuantity = minQty,
                    AddQuantity = addQty,
                    MinPos = pos,
                    AddPos = Vec3d.Zero,
                    MinVelocity = pvel,
                    AddVelocity = pVar,
                    LifeLength = 0.05f,
                    addLifeLength = 0.1f,
                    GravityEffect = 0.5f,
                    MinSize = 0.1f,
                    MaxSize = 0.15f,
                    ParticleModel = EnumParticleModel.Cube,
                    WithTerrainCollision = true,
                    Color = color,
                    ClimateColorMap = null,
                    SeasonColorMap = null,
                    SelfPropelled = false,
                    WindAffectednes = 0.0f,
                    Bounciness = 0.2f,
                };
                capi.World.SpawnParticles(parts);
            }
        }

        /// <summary>
        /// Detaches the slot-change handler, every animation start handler and the tick listener,
        /// after which the instance reacts to nothing.
        /// </summary>
        public void Dispose()
        {
            capi.Event.BeforeActiveSlotChanged -= OnBeforeSlotChanged;
            _unsubscribe.ForEach(unsubscribe => unsubscribe());
            if (_tickId != 0) capi.Event.UnregisterGameTickListener(_tickId);
        }

        /// <summary>
        /// Removes axe-chop triggers from a manager's trigger list, skipping a null manager or a
        /// null list.
        /// </summary>
        internal static void Clean(AnimationManager m)
        {
            if (m == null) return;
            m.Triggers?.RemoveAll(t => IsAxeAnim(t.Animation));
        }
    }
}
