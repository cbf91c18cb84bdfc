// Stand-in for the WeaponsManager mod: weapon switching, read from each player's input after the game's own input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace WeaponsManager
{
    [BepInPlugin("com.weaponsmanager.rounds", "WeaponsManager", "1.0.0")]
    public class WeaponsManager : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.weaponsmanager.rounds").Patch(AccessTools.Method(typeof(GeneralInput), "Update"),
            postfix: new HarmonyMethod(typeof(Utilities.GeneralInputPatchUpdate), nameof(Utilities.GeneralInputPatchUpdate.Postfix)));
    }
}

namespace WeaponsManager.Utilities
{
    public class GeneralInputPatchUpdate
    {
        /// <summary>The weapon each player holds; Jump held while Block is pressed switches to the next one.</summary>
        public static readonly Dictionary<GeneralInput, int> weapon = new Dictionary<GeneralInput, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(GeneralInput __instance)
        {
            PlayerActions actions = __instance.data.playerActions;
            if (actions.Block.WasPressed && actions.Jump.IsPressed)
                weapon[__instance] = weapon.TryGetValue(__instance, out int w) ? w + 1 : 1;
        }
    }
}
