/*
 * Drives client-side pickaxe hit feedback by watching the player's three animation managers for
 * the pickaxe swing animations. Start events from the manager that matches the camera mode arm a
 * hit and record a baseline iteration and frame. A per-tick poll finds the running swing, re-arms
 * on each new iteration and fires one hit when the frame crosses the configured shake frame. A hit
 * shakes the camera, arms the DamageGate, sends the impact with the block's hit sound and spawns
 * block-coloured particles. Changing the active slot disarms everything, strips pickaxe triggers
 * and suppresses hits until a new swing is seen, and Dispose undoes every subscription.
 */
using System;
using System.Collections.Generic;
using ImmersiveMining;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Systems
{
    public class Pickaxe : IDisposable
    {
        ICoreClientAPI capi;

        /// <summary>
        /// The entity's general animation manager, which is searched last when looking for a
        /// running swing.
        /// </summary>
        AnimationManager animMgr;
        AnimationManager tpMgr;
        /// <summary>
        /// Self first-person manager: in first person only its start events count, otherwise only
        /// the other managers' events count.
        /// </summary>
        AnimationManager fpSelfMgr;

        /// <summary>
        /// Animation frame at which the hit fires and the camera shake strength, both read once
        /// from PickaxeConfig at construction.
        /// </summary>
        float _shakeFrame;
        float _shakeAmount;

        /// <summary>
        /// True between an accepted swing start and its hit; PlayOneHit clears it, so each armed
        /// swing yields at most one hit.
        /// </summary>
        bool _hitArmed;

        /// <summary>
        /// Marks that a start event for _registeredAnim was already accepted, so repeated starts of
        /// that animation are ignored until PlayOneHit clears the mark.
        /// </summary>
        bool _callbackRegistered;
        string _registeredAnim;

        /// <summary>
        /// Manager and animation name of the last swing found; TryGetState tries these first.
        /// </summary>
        AnimationManager _activeMgr;
        string _activeAnim;
        /// <summary>
        /// Case-insensitive match on both pickaxe swing names, used to filter start events and to
        /// pick which triggers to remove.
        /// </summary>
        static bool IsPickaxeAnim(string anim) =>
            anim.Equals("pickaxenew", StringComparison.OrdinalIgnoreCase) ||
            anim.Equals("pickaxe",    StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Iteration count and frame seen on the previous tick; -1 means there is no baseline yet.
        /// </summary>
        int _lastIter = -1;
        float _lastFrame = 0f;
        /// <summary>
        /// Set on slot change; while it is true the tick only updates the baseline and never plays
        /// a hit.
        /// </summary>
        bool _suppressAfterSlotChange = false;
        private long _tickId = 0;
        /// <summary>
        /// Undo actions, one for each start-animation handler added by Subscribe.
        /// </summary>
        readonly List<Action> _unsubscribe = new();

        /// <summary>
        /// Copies the config values and subscribes to all three managers, skipping null ones. It
        /// also hooks the slot-change event and registers the tick with interval 0, so the tick
        /// runs every client tick.
        /// </summary>
        public Pickaxe(ICoreClientAPI api)
        {
            capi = api;

            animMgr = api.World.Player.Entity.AnimManager;
            _shakeFrame  = PickaxeConfig.ShakeFrame;
            _shakeAmount = PickaxeConfig.ShakeAmount;

            EntityPlayer e = api.World.Player.Entity;
            tpMgr     = e?.TpAnimManager;
            fpSelfMgr = e?.SelfFpAnimManager;

            Subscribe(animMgr);
            Subscribe(tpMgr);
            Subscribe(fpSelfMgr);

            capi.Event.BeforeActiveSlotChanged += OnBeforeSlotChanged;

            _tickId = capi.Event.RegisterGameTickListener(OnClientTick, 0);
        }

        /// <summary>
        /// Resets all swing state before the active slot changes and returns PassThrough, so the
        /// change itself goes ahead.
        /// </summary>
        EnumHandling OnBeforeSlotChanged(ActiveSlotChangeEventArgs args)
        {
            _hitArmed = false;
            _callbackRegistered = false;
            _registeredAnim = null;
            _lastIter = -1;
            _lastFrame = 0f;
            _activeMgr = null;
            _activeAnim = null;

            // Remove all pickaxe triggers to prevent cross-tool pollution
            _suppressAfterSlotChange = true;

            ClearPickaxeTriggers(tpMgr);
            ClearPickaxeTriggers(fpSelfMgr);
            ClearPickaxeTriggers(animMgr);

            // new active slot: clear any prior swing sequencing
            DamageGate.ClearFor(capi.World.Player.Entity.EntityId);

            return EnumHandling.PassThrough;
        }

        /// <summary>
        /// The local function captures mgr, so HandleStart learns which manager raised the event;
        /// the stored undo removes that same delegate instance.
        /// </summary>
        void Subscribe(AnimationManager mgr)
        {
            if (mgr == null) return;
            bool Handler(ref AnimationMetaData meta, ref EnumHandling h) => HandleStart(mgr, ref meta, ref h);
            mgr.OnStartAnimation += Handler;
            _unsubscribe.Add(() => mgr.OnStartAnimation -= Handler);
        }

        /// <summary>
        /// Accepts a start only if it is a pickaxe animation from the manager matching the camera
        /// mode, not already registered, with a state at frame 0.1 or less. When accepted it
        /// records the manager, removes the sender's pickaxe triggers, arms the hit, sets the
        /// iteration and frame baseline and calls BeginSwing. It returns true in every case.
        /// </summary>
        bool HandleStart(AnimationManager senderMgr, ref AnimationMetaData meta, ref EnumHandling handling)
        {
            if (!IsPickaxeAnim(meta.Animation)) return true;

            bool fpSelf = capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;

            if (fpSelf)
            {
                if (senderMgr != fpSelfMgr) return true;
            }
            else
            {
                if (senderMgr == fpSelfMgr) return true;
            }

            // Cleared before the duplicate and frame checks, so any pickaxe start from the
            // matching manager ends suppression, even a start that is then ignored.
            _suppressAfterSlotChange = false;

            if (_callbackRegistered && _registeredAnim == meta.Animation) return true;

            var state = senderMgr.GetAnimationState(meta.Animation);
            if (state == null) return true;
            // A state already past frame 0.1 is a swing in progress rather than a new one; for
            // example, frame 0.5 is rejected.
            if (state.CurrentFrame > 0.1f) return true;

            _activeMgr  = senderMgr;
            _activeAnim = meta.Animation;

            // Clean up any old triggers to prevent cross-tool damage
            senderMgr.Triggers?.RemoveAll(t => IsPickaxeAnim(t.Animation));

            _hitArmed = true;
            _callbackRegistered = true;
            _registeredAnim = meta.Animation;

            _lastIter  = state.Iterations;
            _lastFrame = state.CurrentFrame;

            // signal a new swing to the DamageGate
            DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);

            return true;
        }

        /// <summary>
        /// Per-tick poll; with no running swing it disarms and forgets the active manager but keeps
        /// the iteration and frame baseline.
        /// </summary>
        void OnClientTick(float dt)
        {
            if (!TryGetState(out var mgr, out var anim, out var state))
            {
                _hitArmed = false;
                _activeMgr = null;
                _activeAnim = null;
                return;
            }

            bool holding = IsHoldingPickaxe();

            // While suppressed after a slot change, ignore ALL hits until we
            // observe a genuine new swing (iteration advance, frame wrap, or
            // fresh start at frame 0).
            if (_suppressAfterSlotChange || !holding)
            {
                // Holding is checked again because the outer test also lets an empty hand through;
                // suppression can only end while a pickaxe is held.
                if (_suppressAfterSlotChange && IsHoldingPickaxe())
                {
                    bool iterAdvanced = _lastIter >= 0 && state.Iterations > _lastIter;
                    bool frameWrapped = _lastIter >= 0 && state.CurrentFrame < _lastFrame;
                    bool freshStart   = state.CurrentFrame <= 0.1f;
                    // Any one of these ends suppression. With no baseline (after the reset) the
                    // first tick that finds a state only sets it.
                    if (iterAdvanced || frameWrapped || freshStart)
                    {
                        _suppressAfterSlotChange = false;

                        // treat this as a new swing start so armed triggers are allowed
                        _hitArmed = true;
                        DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
                    }
                }

                // The baseline stays current while suppressed or not holding, so a later crossing
                // check starts from the real frame instead of stale values.
                _lastIter  = state.Iterations;
                _lastFrame = state.CurrentFrame;
                return;
            }

            // Any change of the iteration count, up or down, counts as a new swing; for example, 3
            // to 4 arms the hit and calls BeginSwing.
            bool newIteration = state.Iterations != _lastIter;
            if (newIteration)
            {
                _lastIter  = state.Iterations;
                _hitArmed  = true;

                // New swing started
                DamageGate.BeginSwing(capi.World.Player.Entity.EntityId);
            }

            // Fires once when the frame moves upward across _shakeFrame between two ticks; a wrap
            // back to the start never fires.
            if (_hitArmed && Crossed(_lastFrame, state.CurrentFrame, _shakeFrame))
            {
                PlayOneHit();
            }

            _lastFrame = state.CurrentFrame;
        }

        /// <summary>
        /// True only when the active hotbar stack's collectible reports the pickaxe tool; any null
        /// link in the chain yields false.
        /// </summary>
        bool IsHoldingPickaxe()
        {
            ItemSlot slot = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            return slot?.Itemstack?.Collectible?.Tool == EnumTool.Pickaxe;
        }

        /// <summary>
        /// With threshold 0.5: prev 0.4 and cur 0.6 fires; prev 0.5 and cur 0.7 does not, because
        /// the frame was already at the threshold; prev 0.9 and cur 0.1 does not, because the frame
        /// went back.
        /// </summary>
        static bool Crossed(float prev, float cur, float threshold) =>
            cur >= prev && prev < threshold && cur >= threshold;

        /// <summary>
        /// Managers are tried in order: last active, the one for the current camera mode, the other
        /// of tp and self fp, then the general one. Names are tried in order: last active,
        /// pickaxenew, pickaxe. The first non-null state becomes the active pair; a manager listed
        /// twice is simply queried again. Returns false with a null state when nothing runs.
        /// </summary>
        bool TryGetState(out AnimationManager mgr, out string anim, out RunningAnimation state)
        {
            string[] animsOrder = _activeAnim == null
                ? new[] { "pickaxenew", "pickaxe" }
                : new[] { _activeAnim, "pickaxenew", "pickaxe" };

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
            anim = "pickaxenew";
            state = null;
            return false;
        }

        /// <summary>
        /// Rechecks holding and armed, then disarms and clears the registration so the next start
        /// of the same animation is accepted again.
        /// </summary>
        void PlayOneHit()
        {
            if (!IsHoldingPickaxe()) return;
            if (!_hitArmed) return;
            _hitArmed = false;

            _callbackRegistered = false;
            _registeredAnim = null;

            capi.World.AddCameraShake(_shakeAmount);

            BlockSelection sel = capi.World.Player?.CurrentBlockSelection;
            Block block = sel != null ? capi.World.BlockAccessor.GetBlock(sel.Position) : null;

            // Prefers the block's pickaxe-specific hit sound and falls back to its generic hit
            // sound; both are null when no block is selected.
            AssetLocation hitSound = block?.Sounds?.GetHitSound(EnumTool.Pickaxe) ?? block?.Sounds?.Hit;

            // Arm the DamageGate first, then send durability once per arm
            DamageGate.ArmForImpact(capi.World.Player.Entity.EntityId);

            if (sel != null)
            {
                // The impact is sent whenever a block is selected, with the sound's short string
                // or null.
                DurabilityHelper.SendImpact(EnumTool.Pickaxe, sel, hitSound != null ? hitSound.ToShortString() : null);
            }

            if (block != null && sel != null) SpawnHitParticles(block, sel);
        }

        void RemoveAllPickaxeTriggers(AnimationManager mgr)
        {
            if (mgr == null) return;
            mgr.Triggers?.RemoveAll(t => IsPickaxeAnim(t.Animation));
        }

        /// <summary>
        /// Spawns 12 bursts of cube particles at the hit point, pushed 0.03 out along the face
        /// normal (UP when there is no face); each burst takes its own random block colour.
        /// </summary>
        void SpawnHitParticles(Block block, BlockSelection sel)
        {
            double x = sel.Position.X + sel.HitPosition.X;
            double y = sel.Position.InternalY + sel.HitPosition.Y;
            double z = sel.Position.Z + sel.HitPosition.Z;
            BlockFacing f = sel.Face ?? BlockFacing.UP;
            Vec3f n = f.Normalf;
            x += n.X * 0.03; y += n.Y * 0.03; z += n.Z * 0.03;

            // Subtracting half the jitter (0.1, 0.04, 0.1) centres the spawn box on the hit point.
            Vec3d spawnPos = new Vec3d(x - 0.05, y - 0.02, z - 0.05);
            Vec3d sizeJitter = new Vec3d(0.1, 0.04, 0.1);
            Vec3f minVel = new Vec3f(-0.45f, 2.5f, -0.45f);
            Vec3f addVel = new Vec3f(0.9f, 0.5f, 0.9f);
            // Each burst has 1/6 plus up to 5/4 extra particles, roughly 0.17 to 1.42.
            float qtyMin = 1f / 6f;
            float qtyAdd = 5f / 4f;

            for (int i = 0; i < 12; i++)
            {
                int color = block.GetRandomColor(capi, sel.Position, f);
                // A colour of 0 or -1 becomes all ones, then the top byte is forced to 0xFF so
                // every particle is opaque; for example, 0x00336699 becomes 0xFF336699.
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
                    LifeLength = 0.35f,
                    addLifeLength = 0.25f,
                    GravityEffect = 1f,
                    MinSize = 0.2f,
                    MaxSize = 0.9f,
                    ParticleModel = EnumParticleModel.Cube,
                    WithTerrainCollision = true,
                    Color = color,
                    ClimateColorMap = null,
                    SeasonColorMap = null,
                    SelfPropelled = false,
                    WindAffectednes = 0,
                    Bounciness = 0.1f
                };
                capi.World.SpawnParticles(particles);
            }
        }

        /// <summary>
        /// Removes the slot-change handler, every start handler, and the tick listener when one was
        /// registered.
        /// </summary>
        public void Dispose()
        {
            capi.Event.BeforeActiveSlotChanged -= OnBeforeSlotChanged;
            _unsubscribe.ForEach(unsubscribe => unsubscribe());
            if (_tickId != 0) capi.Event.UnregisterGameTickListener(_tickId);
        }
        /// <summary>
        /// Static, null-safe removal of every trigger on m whose animation is a pickaxe swing; it
        /// is called on slot change.
        /// </summary>
        internal static void ClearPickaxeTriggers(AnimationManager m)
        {
            if (m == null) return;
            m.Triggers?.RemoveAll(t => IsPickaxeAnim(t.Animation));
        }
    }
}
