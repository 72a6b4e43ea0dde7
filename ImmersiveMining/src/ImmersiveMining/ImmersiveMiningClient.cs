/*
 * Runs the client half of the mod. It applies the Harmony patches and opens the durability and
 * config channels. Once the level is finalized it asks the server for its settings, then writes
 * the server's snapshot into the static config properties by reflection. Only after a snapshot
 * applies cleanly does it create the tool and mouse-blocker handlers, whichever of level finalize
 * or snapshot arrival comes last. Leaving the world disposes the handlers, clears the flags and
 * resets DamageGate, so the next join waits for a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using ImmersiveMining.Networking;
using Systems;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;


namespace ImmersiveMining
{
    public class ImmersiveMiningClient : ModSystem
    {
        ICoreClientAPI capi;
        IClientNetworkChannel netChannel;
		IClientNetworkChannel cfgChannel;
		/// <summary>
		/// Static, so they outlive a single instance of this system; OnLeaveWorld clears both.
		/// configReady turns true only after every value in a snapshot was applied without an
		/// exception.
		/// </summary>
		static bool configReady;

		static bool toolsInitialized;
        Pickaxe pickaxe;
        Axe axe;
		Shovel shovel;
		Knife knife;
		TwoHandMouseBlocker twoHandBlocker;
		StaminaMouseBlocker staminaBlocker;

		//Patching
		Harmony harmony;
        const string HarmonyId = "com.lansatia.immersivemining";


        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

			 ImmersiveMining.Patches.KillPickaxeDust.Capi = api; // enables dust stripping
            EnsurePatched(); // patch 

            //packet is in namespace - needs using for Networking to see it
            netChannel = api.Network
                .RegisterChannel("immersivemining:durhit")
                .RegisterMessageType<DurabilityHitPacket>();

            // The same channel object goes to DurabilityHelper; this side registers no handler for
            // DurabilityHitPacket, so incoming ones are not processed here.
            DurabilityHelper.ClientChannel = netChannel;

			//create config channel
			cfgChannel = api.Network
			.RegisterChannel("immersivemining:cfgsync")
			.RegisterMessageType<ConfigSyncPacket>()
			.RegisterMessageType<ConfigHello>()
			.SetMessageHandler<ConfigSyncPacket>(OnConfigSync);

			// ask the server for its config on join
			api.Event.LevelFinalize += () =>
			{
				// ConfigHello carries no data and the server answers it with a full
				// ConfigSyncPacket; channel names and message types match the server's
				// registration.
				cfgChannel?.SendPacket(new ConfigHello());
				// Succeeds here only if a snapshot already arrived before finalize, such as the
				// server's push on join; otherwise OnConfigSync does it.
				TryInitToolsOnce();  // <-- also try when config is ready
			};

            //handle leave and dispose
            api.Event.LeaveWorld += OnLeaveWorld;

        }
		void TryInitToolsOnce()
		{
			// Any of these conditions leaves everything unchanged, so the repeated calls from both
			// paths build the handlers at most once per session.
			if (toolsInitialized || !configReady || capi == null) return;

			pickaxe = new Pickaxe(capi);
			axe = new Axe(capi);
			shovel = new Shovel(capi);
			twoHandBlocker = new TwoHandMouseBlocker(capi);
			staminaBlocker = new StaminaMouseBlocker(capi);
			knife = new Knife(capi);

			toolsInitialized = true;
		}
		void OnConfigSync(ConfigSyncPacket pkt)
		{
			// If any lookup or assignment throws, the values set before it stay in place but
			// configReady remains false, so the handlers wait for a later snapshot that applies
			// completely.
			try
			{
				// ImmersiveMiningConfig
				SetStatic("ImmersiveMiningConfig", "PerHitDamage", pkt.PerHitDamage);
				SetStatic("ImmersiveMiningConfig", "BlockRegeneration", pkt.BlockRegeneration);
				SetStatic("ImmersiveMiningConfig", "BlockRegenerationInterval", pkt.BlockRegenerationInterval);
				SetStatic("ImmersiveMiningConfig", "NoVanillaParticles", pkt.NoVanillaParticles);
				SetStatic("ImmersiveMiningConfig", "ExhaustedOnlyBlocker", pkt.ExhaustedOnlyBlocker);

				// PickaxeConfig
				SetStatic("PickaxeConfig", "PickaxeDamageMultiplier", pkt.PickaxeDamageMultiplier);
				SetStatic("PickaxeConfig", "ShakeAmount", pkt.ShakeAmount);
				SetStatic("PickaxeConfig", "ShakeFrame", pkt.ShakeFrame);
				SetStatic("PickaxeConfig", "RequireBothHands", pkt.RequireBothHands);
				SetStatic("PickaxeConfig", "WeakeningDistance", pkt.WeakeningDistance);
				SetStatic("PickaxeConfig", "DurabilityPerHit", pkt.DurabilityPerHit);
				SetStatic("PickaxeConfig", "DarkWeakeningPercent", pkt.DarkWeakeningPercent);
				SetStatic("PickaxeConfig", "MovingWeakeningPercent", pkt.MovingWeakeningPercent);
				SetStatic("PickaxeConfig", "EdgeWeakeningPercent", pkt.EdgeWeakeningPercent);
				// Pickaxe packet fields mostly carry no prefix while axe, shovel and knife ones
				// do, so each pairing must be matched by hand against the server's BuildSnapshot.
				SetStatic("PickaxeConfig", "StaminaPerHit", pkt.StaminaPerHit_Pickaxe);


				// AxeConfig
				SetStatic("AxeConfig", "AxeDamageMultiplier", pkt.AxeDamageMultiplier);
				SetStatic("AxeConfig", "AxeTreeDamageMultiplier", pkt.AxeTreeDamageMultiplier);
				SetStatic("AxeConfig", "RequireBothHands", pkt.AxeRequireBothHands);
				SetStatic("AxeConfig", "WeakeningDistance", pkt.AxeWeakeningDistance);
				SetStatic("AxeConfig", "DurabilityPerHit", pkt.AxeDurabilityPerHit);
				SetStatic("AxeConfig", "DarkWeakeningPercent", pkt.AxeDarkWeakeningPercent);
				SetStatic("AxeConfig", "MovingWeakeningPercent", pkt.AxeMovingWeakeningPercent);
				SetStatic("AxeConfig", "EdgeWeakeningPercent", pkt.AxeEdgeWeakeningPercent);
				SetStatic("AxeConfig", "StaminaPerHit", pkt.StaminaPerHit_Axe);
				SetStatic("AxeConfig", "ShakeFrame", pkt.AxeShakeFrame);
				SetStatic("AxeConfig", "ShakeAmount", pkt.AxeShakeAmount);

				// ShovelConfig
				SetStatic("ShovelConfig", "ShovelDamageMultiplier", pkt.ShovelDamageMultiplier);
				SetStatic("ShovelConfig", "RequireBothHands", pkt.ShovelRequireBothHands);
				SetStatic("ShovelConfig", "WeakeningDistance", pkt.ShovelWeakeningDistance);
				SetStatic("ShovelConfig", "DurabilityPerHit", pkt.ShovelDurabilityPerHit);
				SetStatic("ShovelConfig", "DarkWeakeningPercent", pkt.ShovelDarkWeakeningPercent);
				SetStatic("ShovelConfig", "MovingWeakeningPercent", pkt.ShovelMovingWeakeningPercent);
				SetStatic("ShovelConfig", "EdgeWeakeningPercent", pkt.ShovelEdgeWeakeningPercent);
				SetStatic("ShovelConfig", "StaminaPerHit", pkt.StaminaPerHit_Shovel);
				SetStatic("ShovelConfig", "ShakeFrame", pkt.ShovelShakeFrame);
				SetStatic("ShovelConfig", "ShakeAmount", pkt.ShovelShakeAmount);

				// KnifeConfig
				SetStatic("KnifeConfig", "KnifeDamageMultiplier", pkt.KnifeDamageMultiplier);
				SetStatic("KnifeConfig", "RequireBothHands", pkt.KnifeRequireBothHands);
				SetStatic("KnifeConfig", "WeakeningDistance", pkt.KnifeWeakeningDistance);
				SetStatic("KnifeConfig", "DurabilityPerHit", pkt.KnifeDurabilityPerHit);
				SetStatic("KnifeConfig", "DarkWeakeningPercent", pkt.KnifeDarkWeakeningPercent);
				SetStatic("KnifeConfig", "MovingWeakeningPercent", pkt.KnifeMovingWeakeningPercent);
				SetStatic("KnifeConfig", "EdgeWeakeningPercent", pkt.KnifeEdgeWeakeningPercent);
				SetStatic("KnifeConfig", "StaminaPerHit", pkt.StaminaPerHit_Knife);
				SetStatic("KnifeConfig", "ShakeAmount", pkt.KnifeShakeAmount);
				SetStatic("KnifeConfig", "ShakeFrames", pkt.KnifeShakeFrames); // array: direct assignment

				configReady = true;
				TryInitToolsOnce(); //after config is ready, attempt to initialise
			}
			catch (Exception e)
			{
				capi?.Logger.Error("[ImmersiveMining] Config sync apply failed: " + e);
			}
		}

		static void SetStatic(string typeName, string propName, object value)
		{
			// Without an assembly qualifier, Type.GetType searches only the calling assembly and
			// the core library, so the config classes must sit in this assembly under
			// ImmersiveMining.Config.
			var t = Type.GetType($"ImmersiveMining.Config.{typeName}");
			if (t == null) throw new InvalidOperationException("Type not found: " + typeName);

			// Look for a PROPERTY only (we never want to call a setter on a field by accident)
			var p = t.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
			if (p == null) throw new InvalidOperationException("Property not found: " + typeName + "." + propName);

			// A null target selects the static property; SetValue throws if the value's type is
			// not assignable to the property, which lands in OnConfigSync's catch.
			p.SetValue(null, value, null);
		}

		void OnLeaveWorld()
        {
			// Dispose anything that holds subscriptions/state
			pickaxe?.Dispose(); pickaxe = null;
			axe?.Dispose(); axe = null;
			shovel?.Dispose(); shovel = null;
			knife?.Dispose(); knife = null;
			twoHandBlocker?.Dispose(); twoHandBlocker = null;
			staminaBlocker?.Dispose(); staminaBlocker = null;

			// Update flags so next join can init cleanly
			toolsInitialized = false;
			// Cleared so the next join waits for that server's snapshot instead of building
			// handlers from values left in the static properties.
			configReady = false;

			//reset
			DamageGate.ResetAll();


			ImmersiveMining.Patches.BlockRegeneration_Patch.ResetCounter();

		}

		void OnLevelFinalize()
        {
        }

        void EnsurePatched()
        {
            // Client and server systems share this id; in a process running both, the second call
            // sees the first's patches and skips PatchAll.
            if (harmony == null) harmony = new Harmony(HarmonyId); //uses ID
            //idempotently check and patch only if needed

            //if patches already, do nothing
            //else apply PatchAll
            if (!Harmony.HasAnyPatches(HarmonyId))
                harmony.PatchAll();

            // Block.OnGettingBroken serves as a probe: with no prefix, postfix or transpiler from
            // any owner, PatchAll runs again. GetPatchInfo returns null for a never-patched
            // method.
            var bgb = AccessTools.Method(typeof(Block), "OnGettingBroken");
            var info = Harmony.GetPatchInfo(bgb);
            if (info == null || info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count == 0)
                harmony.PatchAll(); // fallback if the patches were wiped
        }


		public override void Dispose()
		{
			harmony?.UnpatchAll(HarmonyId);
			base.Dispose();
		}
	}


	// returns true if swing ID matches the one damage was armed to
	//prevents mod patch for pickaxe breaking blocks with axe animation
	internal static class DamageGate
	{
		/// <summary>
		/// One flag for all entities: arming any entity sets it, and BeginSwing, ConsumeIfValid or
		/// ClearFor for any entity clears it.
		/// </summary>
		public static bool AllowDamage;                 // short-lived gate
		static readonly Dictionary<long, int> CurrentSwingId = new();   // entityId -> unique id of the live swing
		static readonly Dictionary<long, int> ArmedSwingId = new();   // entityId -> id armed for damage

		/// <summary>
		/// A missing entry reads as 0, so an entity's first swing gets id 1; removing the armed
		/// entry stops an arm from the previous swing from matching.
		/// </summary>
		public static void BeginSwing(long entityId)
		{
			// New swing: bump ID, clear gate, clear arm for THIS player
			int id; CurrentSwingId.TryGetValue(entityId, out id);
			CurrentSwingId[entityId] = id + 1;
			AllowDamage = false;
			ArmedSwingId.Remove(entityId); // clear
		}

		/// <summary>
		/// With no BeginSwing yet this arms id 0, which ConsumeIfValid rejects because the entity
		/// has no current-swing entry.
		/// </summary>
		public static void ArmForImpact(long entityId)
		{
			AllowDamage = true;
			int id;
			if (!CurrentSwingId.TryGetValue(entityId, out id)) id = 0;
			ArmedSwingId[entityId] = id;
		}

		/// <summary>
		/// Example: BeginSwing(7) makes current 1 and ArmForImpact(7) arms 1, so the first
		/// ConsumeIfValid(7) returns true and a second returns false. If BeginSwing(7) runs between
		/// arm and consume, current becomes 2 and the arm is gone, so the consume returns false.
		/// </summary>
		public static bool ConsumeIfValid(long entityId)
		{
			if (!AllowDamage) return false;

			int cur; if (!CurrentSwingId.TryGetValue(entityId, out cur)) return false;
			int armed; if (!ArmedSwingId.TryGetValue(entityId, out armed)) return false;

			if (armed != cur)
			{
				// stale/out-of-time arm
				AllowDamage = false;
				ArmedSwingId.Remove(entityId);
				return false;
			}

			// fire exactly once
			AllowDamage = false;
			ArmedSwingId.Remove(entityId);
			return true;
		}

		/// <summary>
		/// Cancels a pending arm but keeps the swing counter, so the next BeginSwing keeps counting
		/// from the same value.
		/// </summary>
		public static void ClearFor(long entityId)
		{
			AllowDamage = false;
			ArmedSwingId.Remove(entityId);
		}

		public static void ResetAll()
		{
			AllowDamage = false;
			CurrentSwingId.Clear();
			ArmedSwingId.Clear();
		}

		// --- Passthrough properties reading from ImmersiveMining.Config.* values.

		public static int PickaxeDamageMultiplier => ImmersiveMining.Config.PickaxeConfig.PickaxeDamageMultiplier;
		/// <summary>
		/// Each read goes to the static config property, so values written by OnConfigSync show on
		/// the next access; the knife multiplier is a float, the others ints.
		/// </summary>
		public static int AxeDamageMultiplier => ImmersiveMining.Config.AxeConfig.AxeDamageMultiplier;
		public static int AxeTreeDamageMultiplier => ImmersiveMining.Config.AxeConfig.AxeTreeDamageMultiplier;
		public static int ShovelDamageMultiplier => ImmersiveMining.Config.ShovelConfig.ShovelDamageMultiplier;
		public static float KnifeDamageMultiplier => ImmersiveMining.Config.KnifeConfig.KnifeDamageMultiplier;
	}
}
