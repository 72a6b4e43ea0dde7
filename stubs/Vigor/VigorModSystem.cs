// Stand-in for the Vigor stamina mod (not the mod): a stamina amount per player that consuming
// lowers; a player with none left is exhausted.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vigor
{
    public class VigorModSystem : ModSystem
    {
        public StaminaAPI ServerAPI { get; private set; }
        public StaminaAPI ClientAPI { get; private set; }
        readonly StaminaAPI stamina = new();

        /// <summary>Both sides of the one process share the stamina store.</summary>
        public override void Start(ICoreAPI api) => ServerAPI = ClientAPI = stamina;
    }

    public class StaminaAPI
    {
        public float MaxStamina = 100f;
        readonly Dictionary<long, float> stamina = new();

        public float GetCurrentStamina(EntityPlayer player) => stamina.GetValueOrDefault(player.EntityId, MaxStamina);

        public bool IsExhausted(EntityPlayer player) => GetCurrentStamina(player) <= 0;

        public void ConsumeStamina(EntityPlayer player, float amount, bool ignoreFatigue)
            => stamina[player.EntityId] = Math.Max(0, GetCurrentStamina(player) - amount);
    }
}
