/*
 * Defines the protobuf message types this mod sends over the network. One is an empty hello, one
 * is a snapshot of the general and per-tool config values, and one reports a single tool hit with
 * an optional block position, hit offset and sound. The config packet numbers its fields
 * implicitly, while the hit packet pins each field to a fixed tag.
 */
using ProtoBuf;
using Vintagestory.API.Common;

namespace ImmersiveMining.Networking
{
    /// <summary>
    /// Carries no fields; its arrival alone is the message.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ConfigHello
    {
        // No payload
    }

    /// <summary>
    /// With ImplicitFields.AllPublic, protobuf-net numbers the public members in alphabetical
    /// order. Adding or renaming a member therefore shifts the wire tags, and both sides must run
    /// the same build.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ConfigSyncPacket
    {
        /// <summary>
        /// The unprefixed fields hold pickaxe or global settings; the Axe, Shovel and Knife
        /// prefixes repeat the same settings for those tools.
        /// </summary>
        public bool PerHitDamage;
        public bool BlockRegeneration;
        public int BlockRegenerationInterval;
        public bool NoVanillaParticles;
        public bool ExhaustedOnlyBlocker;
        public int PickaxeDamageMultiplier;
        public float ShakeAmount;
        public float ShakeFrame;
        public bool RequireBothHands;
        public float WeakeningDistance;
        public int DurabilityPerHit;
        public float DarkWeakeningPercent;
        public float MovingWeakeningPercent;
        public float EdgeWeakeningPercent;
        public int StaminaPerHit_Pickaxe;
        public int AxeDamageMultiplier;
        /// <summary>
        /// A public auto-property, so AllPublic includes it just like the fields around it.
        /// </summary>
        public int AxeTreeDamageMultiplier { get; set; }
        public bool AxeRequireBothHands;
        public float AxeWeakeningDistance;
        public int AxeDurabilityPerHit;
        public float AxeDarkWeakeningPercent;
        public float AxeMovingWeakeningPercent;
        public float AxeEdgeWeakeningPercent;
        public int StaminaPerHit_Axe;
        public float AxeShakeFrame;
        public float AxeShakeAmount;
        public int ShovelDamageMultiplier;
        public bool ShovelRequireBothHands;
        public float ShovelWeakeningDistance;
        public int ShovelDurabilityPerHit;
        public float ShovelDarkWeakeningPercent;
        public float ShovelMovingWeakeningPercent;
        public float ShovelEdgeWeakeningPercent;
        public int StaminaPerHit_Shovel;
        public float ShovelShakeFrame;
        public float ShovelShakeAmount;
        public int KnifeDamageMultiplier;
        public bool KnifeRequireBothHands;
        public float KnifeWeakeningDistance;
        public int KnifeDurabilityPerHit;
        public float KnifeDarkWeakeningPercent;
        public float KnifeMovingWeakeningPercent;
        public float KnifeEdgeWeakeningPercent;
        public int StaminaPerHit_Knife;
        public float KnifeShakeAmount;
        /// <summary>
        /// The knife carries an array of shake frames, whereas the other tools carry a single
        /// ShakeFrame value.
        /// </summary>
        public float[] KnifeShakeFrames;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class DurabilityHitPacket
    {
        /// <summary>
        /// Explicit tags 1 to 9 fix this packet's wire layout independently of member names and
        /// order.
        /// </summary>
        [ProtoMember(1)]
        public EnumTool Tool { get; set; }

        /// <summary>
        /// Says whether the block and hit fields describe an impact.
        /// </summary>
        [ProtoMember(2)]
        public bool HasImpact { get; set; }
        [ProtoMember(3)]
        public int BlockX { get; set; }
        [ProtoMember(4)]
        public int BlockY { get; set; }
        [ProtoMember(5)]
        public int BlockZ { get; set; }
        [ProtoMember(6)]
        public float HitX { get; set; }
        [ProtoMember(7)]
        public float HitY { get; set; }
        [ProtoMember(8)]
        public float HitZ { get; set; }
        [ProtoMember(9)]
        public string SoundOverride { get; set; }
    }
}
