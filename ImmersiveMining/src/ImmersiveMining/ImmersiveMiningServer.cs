/*
 * Runs the server half of the mod. It loads the five config files, applies the Harmony patches,
 * looks up an optional stamina mod by reflection and opens the two channels that match the
 * client's. Each player gets a full config snapshot when they start playing and again whenever
 * their client sends a ConfigHello. For each durability hit packet it applies tool wear and drains
 * stamina by the tool's configured cost. It then works out where the impact happened and plays a
 * hit sound there.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ImmersiveMining.Config;
using ImmersiveMining.Mechanics;
using ImmersiveMining.Networking;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;


namespace ImmersiveMining
{
    public class ImmersiveMiningServer : ModSystem
    {
        ICoreServerAPI sapi;
		//Networking
		IServerNetworkChannel netChannel;
		IServerNetworkChannel cfgChannel;
		
		//Patching
		Harmony harmony;
        const string HarmonyId = "com.lansatia.immersivemining";

		public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
			// load configs
			ImmersiveMiningConfig.LoadOrCreate(api);
			PickaxeConfig.LoadOrCreate(api);
			AxeConfig.LoadOrCreate(api);
			ShovelConfig.LoadOrCreate(api);
			KnifeConfig.LoadOrCreate(api);

			EnsurePatched();

			// hook Vigor (reflection only; no hard link)
			ImmersiveMiningServer.VigorHook.Init(api);

			//register the channel and handler (server side)
			netChannel = api.Network
				.RegisterChannel("immersivemining:durhit")
				.RegisterMessageType<DurabilityHitPacket>()
				.SetMessageHandler<DurabilityHitPacket>(OnDurHit);

			cfgChannel = api.Network
			.RegisterChannel("immersivemining:cfgsync")
			.RegisterMessageType<ConfigSyncPacket>()
			.RegisterMessageType<ConfigHello>()
			.SetMessageHandler<ConfigHello>(OnConfigHello);

			// Pushing here and also answering ConfigHello can deliver two snapshots to one client;
			// the client applies both but builds its handlers once.
			api.Event.PlayerNowPlaying += player =>
			{
				try
				{
					cfgChannel?.SendPacket(BuildSnapshot(), new[] { player });
				}
				catch (Exception e)
				{
					api.Logger.Error("[ImmersiveMining] Failed to send config snapshot: " + e);
				}
			};
		}

		void OnConfigHello(IServerPlayer fromPlayer, ConfigHello hello)
		{
			try
			{
				cfgChannel?.SendPacket(BuildSnapshot(), new[] { fromPlayer });
			}
			catch (Exception)
			{
			}
		}


		//handler for durability hit packets
		void OnDurHit(IServerPlayer fromPlayer, DurabilityHitPacket pkt)
        {
            //apply durability
            DurabilityHelper.Apply(pkt.Tool, fromPlayer);

			// ---- stamina drain (server-side, anti-cheat) ----
			var ent = fromPlayer?.Entity;
			// The durability call above has already run, so a player without an entity gets no
			// stamina drain and no sound but is not skipped for wear.
			if (ent == null) return;

			// The cost comes from this server's config, not the packet; a cost of 0 consumes
			// nothing.
			var cost = GetStaminaCost(pkt.Tool);
			if (cost > 0f) ImmersiveMining.ImmersiveMiningServer.VigorHook.TryConsume(ent, cost, false);


			// SERVER: prefer client-provided block & hit position (with explicit sound if provided)
			Block blk = null;
			double x, y, z;
			// The client's impact point is used only within picking range; otherwise the server's
			// own block selection gives the location, and failing that the player's position.
			if (pkt.HasImpact && IsWithinReach(fromPlayer, pkt.BlockX + pkt.HitX, pkt.BlockY + pkt.HitY, pkt.BlockZ + pkt.HitZ))
			{
				x = pkt.BlockX + pkt.HitX;
				y = pkt.BlockY + pkt.HitY;
				z = pkt.BlockZ + pkt.HitZ;

				blk = sapi?.World.BlockAccessor.GetBlock(new BlockPos(pkt.BlockX, pkt.BlockY, pkt.BlockZ));
			}
			else
			{
				// fallback to old behavior
				var bs = fromPlayer.CurrentBlockSelection;
				if (bs != null)
				{
					x = bs.Position.X + bs.HitPosition.X;
					y = bs.Position.Y + bs.HitPosition.Y;
					z = bs.Position.Z + bs.HitPosition.Z;

					blk = sapi?.World.BlockAccessor.GetBlock(bs.Position);
				}
				else
				{
					// final fallback — near the miner
					x = fromPlayer.Entity.SidedPos.X;
					y = fromPlayer.Entity.SidedPos.Y;
					// Here blk stays null, so the block's hit sounds are skipped and the tool
					// table below decides.
					z = fromPlayer.Entity.SidedPos.Z;
				}
			}



			AssetLocation soundToPlay = null;

			

			// Create uses "game" as the domain when the override string names none.
			if (!string.IsNullOrEmpty(pkt.SoundOverride))
				soundToPlay = AssetLocation.Create(pkt.SoundOverride, "game");


			// If we still don't know it, ask the block to pick something for this tool
			if (soundToPlay == null && blk?.Sounds != null)
			{
				var hit = blk.Sounds.GetHitSound(pkt.Tool);      // EnumTool -> AssetLocation
				if (hit == null) hit = blk.Sounds.Hit;            // the block's general hit sound
				soundToPlay = hit;
			}

			// Final fallback by tool (what we had before)
			if (soundToPlay == null)
			{
				switch (pkt.Tool)
				{
					case EnumTool.Knife:
						soundToPlay = AssetLocation.Create("immersivemining:sounds/knife/knifecut", "game");
						break;
					case EnumTool.Pickaxe:
						soundToPlay = AssetLocation.Create("game:sounds/block/breakstone", "game");
						break;
					case EnumTool.Axe:
						soundToPlay = AssetLocation.Create("game:sounds/block/woodhit", "game");
						break;
					case EnumTool.Sword:
						break;
					case EnumTool.Shovel:
						soundToPlay = AssetLocation.Create("game:sounds/block/dig", "game");
						break;
				}
			}

			// Sword and any tool without a case leave this null, so nothing is played.
			if (soundToPlay == null) return;

			try
			{
				// Plays at the chosen point with range 24 and volume 1; a failure is only logged,
				// and the wear and stamina already applied stand.
				sapi?.World.PlaySoundAt(soundToPlay, x, y, z, null, false, 24, 1f);
			}
			catch (Exception e)
			{
				sapi?.Logger.Warning("[ImmersiveMining] Server PlaySoundAt failed: {0}", e.Message);
			}
		}




		// impact point must lie within the player's picking range from the eyes
		static bool IsWithinReach(IServerPlayer player, double x, double y, double z)
		{
			var ent = player?.Entity;
			if (ent == null || player.WorldData == null) return false;

			var eye = ent.SidedPos.XYZ.Add(ent.LocalEyePos);
			double dx = x - eye.X, dy = y - eye.Y, dz = z - eye.Z;
			double range = player.WorldData.PickingRange;
			// Example: picking range 4.5, eyes at (0, 1.6, 0): impact (3, 1.6, 3) gives 18 ≤ 20.25
			// and passes; (4, 1.6, 4) gives 32 and fails. Squared distances avoid a square root.
			return dx * dx + dy * dy + dz * dz <= range * range;
		}

		// server-side: mirror client charge values so the server always caps correctly
		static float GetStaminaCost(EnumTool tool)
		{
			switch (tool)
			{
				
				// Negative config values clamp to 0, which OnDurHit treats as no drain.
				case EnumTool.Pickaxe: return Math.Max(0, PickaxeConfig.StaminaPerHit); // your slider value
				case EnumTool.Axe: return Math.Max(0, AxeConfig.StaminaPerHit);
				case EnumTool.Shovel: return Math.Max(0, ShovelConfig.StaminaPerHit);
				case EnumTool.Knife: return Math.Max(0, KnifeConfig.StaminaPerHit);
				default: return 0;
			}
		}


		/// <summary>
		/// Field names must match those read in the client's OnConfigSync; a new setting needs a
		/// packet field, a line here and a SetStatic call there.
		/// </summary>
		static ConfigSyncPacket BuildSnapshot()
		{
			return new ConfigSyncPacket
			{
				// ImmersiveMiningConfig
				PerHitDamage = ImmersiveMiningConfig.PerHitDamage,
				BlockRegeneration = ImmersiveMiningConfig.BlockRegeneration,
				BlockRegenerationInterval = ImmersiveMiningConfig.BlockRegenerationInterval,
				NoVanillaParticles = ImmersiveMiningConfig.NoVanillaParticles,
				ExhaustedOnlyBlocker = ImmersiveMiningConfig.ExhaustedOnlyBlocker,

				// PickaxeConfig
				PickaxeDamageMultiplier = PickaxeConfig.PickaxeDamageMultiplier,
				ShakeAmount = PickaxeConfig.ShakeAmount,
				ShakeFrame = PickaxeConfig.ShakeFrame,
				RequireBothHands = PickaxeConfig.RequireBothHands,
				WeakeningDistance = PickaxeConfig.WeakeningDistance,
				DurabilityPerHit = PickaxeConfig.DurabilityPerHit,
				DarkWeakeningPercent = PickaxeConfig.DarkWeakeningPercent,
				MovingWeakeningPercent = PickaxeConfig.MovingWeakeningPercent,
				EdgeWeakeningPercent = PickaxeConfig.EdgeWeakeningPercent,
				StaminaPerHit_Pickaxe = PickaxeConfig.StaminaPerHit,

				AxeDamageMultiplier = AxeConfig.AxeDamageMultiplier,
				AxeTreeDamageMultiplier = AxeConfig.AxeTreeDamageMultiplier,
				AxeRequireBothHands = AxeConfig.RequireBothHands,
				AxeWeakeningDistance = AxeConfig.WeakeningDistance,
				AxeDurabilityPerHit = AxeConfig.DurabilityPerHit,
				AxeDarkWeakeningPercent = AxeConfig.DarkWeakeningPercent,
				AxeMovingWeakeningPercent = AxeConfig.MovingWeakeningPercent,
				AxeEdgeWeakeningPercent = AxeConfig.EdgeWeakeningPercent,
				StaminaPerHit_Axe = AxeConfig.StaminaPerHit,
				AxeShakeFrame = AxeConfig.ShakeFrame,
				AxeShakeAmount = AxeConfig.ShakeAmount,

				ShovelDamageMultiplier = ShovelConfig.ShovelDamageMultiplier,
				ShovelRequireBothHands = ShovelConfig.RequireBothHands,
				ShovelWeakeningDistance = ShovelConfig.WeakeningDistance,
				ShovelDurabilityPerHit = ShovelConfig.DurabilityPerHit,
				ShovelDarkWeakeningPercent = ShovelConfig.DarkWeakeningPercent,
				ShovelMovingWeakeningPercent = ShovelConfig.MovingWeakeningPercent,
				ShovelEdgeWeakeningPercent = ShovelConfig.EdgeWeakeningPercent,
				StaminaPerHit_Shovel = ShovelConfig.StaminaPerHit,
				ShovelShakeFrame = ShovelConfig.ShakeFrame,
				ShovelShakeAmount = ShovelConfig.ShakeAmount,

				KnifeDamageMultiplier = KnifeConfig.KnifeDamageMultiplier,
				KnifeRequireBothHands = KnifeConfig.RequireBothHands,
				KnifeWeakeningDistance = KnifeConfig.WeakeningDistance,
				KnifeDurabilityPerHit = KnifeConfig.DurabilityPerHit,
				KnifeDarkWeakeningPercent = KnifeConfig.DarkWeakeningPercent,
				KnifeMovingWeakeningPercent = KnifeConfig.MovingWeakeningPercent,
				KnifeEdgeWeakeningPercent = KnifeConfig.EdgeWeakeningPercent,
				StaminaPerHit_Knife = KnifeConfig.StaminaPerHit,
				KnifeShakeAmount = KnifeConfig.ShakeAmount,
				KnifeShakeFrames = KnifeConfig.ShakeFrames
			};
		}

		void EnsurePatched()
		{
			if (harmony == null) harmony = new Harmony(HarmonyId);
			if (!Harmony.HasAnyPatches(HarmonyId)) harmony.PatchAll();

			var bgb = AccessTools.Method(typeof(Block), "OnGettingBroken");
			var info = Harmony.GetPatchInfo(bgb);
			// The same probe as on the client: patch again if Block.OnGettingBroken has no patches
			// from any owner.
			if (info == null || info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count == 0)
				harmony.PatchAll();
		}


		/// <summary>
		/// Reaches the optional stamina mod only through reflection, so this mod runs without it;
		/// when it is absent or its API differs, TryConsume does nothing.
		/// </summary>
		static class VigorHook
		{
			static ICoreServerAPI sapi;
			static object vigorApi;   // Vigor's ServerAPI object (for normal builds)
			static System.Reflection.MethodInfo miConsume;
			static bool warned;

			public static void Init(ICoreServerAPI api)
			{
				sapi = api;
				if (!api.ModLoader.IsModEnabled("vigor")) return;

				try
				{
					var vigorMod = api.ModLoader.GetModSystem("Vigor.VigorModSystem");
					if (vigorMod == null) { Warn("VigorModSystem not found (GetModSystem)."); return; }

					var t = vigorMod.GetType();
					var pServer = t.GetProperty("ServerAPI");
					var pApi = t.GetProperty("API");
					// Prefers a ServerAPI property and falls back to API; a missing property
					// yields null rather than throwing.
					vigorApi = pServer?.GetValue(vigorMod) ?? pApi?.GetValue(vigorMod);
					if (vigorApi == null) { Warn("Vigor ServerAPI and API are null."); return; }

					// Only an exact (EntityPlayer, float, bool) overload matches; anything else
					// leaves miConsume null.
					miConsume = vigorApi.GetType().GetMethod(
						"ConsumeStamina",
						new Type[] { typeof(EntityPlayer), typeof(float), typeof(bool) }
					);
					if (miConsume == null) Warn("ConsumeStamina(EntityPlayer,float,bool) not found.");
				}
				catch (Exception e) { Warn("Vigor reflection error: " + e.Message); }
			}

			public static void TryConsume(EntityPlayer player, float amount, bool ignoreFatigue = false)
			{
				if (vigorApi == null || miConsume == null) return;
				// Exceptions from the call are swallowed, so a failing stamina call never stops
				// the hit handling.
				try { miConsume.Invoke(vigorApi, new object[] { player, amount, ignoreFatigue }); }
				catch { /* keep the miner alive if Vigor changes */ }
			}

			static void Warn(string msg)
			{
				// Only the first warning is logged; later ones are dropped.
				if (warned) return; warned = true;
				sapi?.Logger.Warning("[ImmersiveMining] " + msg);
			}
		}

		


		public override void Dispose()
		{
			// Everything lives under HarmonyId now
			harmony?.UnpatchAll(HarmonyId);
			base.Dispose();
		}
	}
}
