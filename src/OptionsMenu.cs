/*
 * Registers the mod's menu and credits with Unbound. Build fills the menu with text rows and
 * toggles. Each toggle either writes a boolean config entry directly or goes through a callback
 * that maps the switch onto an enum or float setting. Only the overlay toggle comes before the
 * note saying the switches below need a restart.
 */
using BepInEx.Configuration;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace Overdrive
{
    internal static class OptionsMenu
    {
        internal static void Register()
        {
            Unbound.RegisterMenu("Overdrive", delegate { }, Build, null, true);
            Unbound.RegisterCredits("Overdrive", new[] { "Performance and load-time fixes for big ROUNDS mod packs" }, new string[0], new string[0]);
        }

        private static void Build(GameObject menu)
        {
            MenuHandler.CreateText("Overdrive " + Plugin.Version, menu, out _, 60);
            MenuHandler.CreateText(" ", menu, out _, 20);
            Toggle(menu, "Show performance overlay (" + Settings.HudKey.Value + ")", Settings.HudEnabled, true);
            MenuHandler.CreateText(" ", menu, out _, 20);
            MenuHandler.CreateText("The switches below apply after restarting the game", menu, out _, 30, false, new Color(1f, 0.8f, 0.5f));
            Toggle(menu, "Fast startup: build card previews on demand", Settings.LazyCardMenus);
            Toggle(menu, "Fast startup: batch config file writes", Settings.BatchConfigSaves);
            // GcMode is shown as a two-state switch. Any mode other than DeferDuringBattle reads
            // as off, and switching off always stores Vanilla.
            Toggle(menu, "No garbage-collector hitches during battles", Settings.Gc.Value == GcMode.DeferDuringBattle, v => Settings.Gc.Value = v ? GcMode.DeferDuringBattle : GcMode.Vanilla);
            Toggle(menu, "Fast bullet hit detection", Settings.FastBulletRaycasts);
            Toggle(menu, "Fast bullet-vs-bullet checks", Settings.FastBulletPairs);
            Toggle(menu, "Put idle card templates to sleep", Settings.SleepCardTemplates);
            Toggle(menu, "Catch repeating exceptions quietly", Settings.FirewallEnabled);
            Toggle(menu, "Rate-limit repeated log lines", Settings.LogGuardEnabled);
            Toggle(menu, "Multithreaded 2D physics", Settings.MultithreadedPhysics);
            Toggle(menu, "Fast ammo bar (card pick / reload freezes)", Settings.FastAmmoBar);
            Toggle(menu, "Bot map only rebuilt when bots need it", Settings.LazyBotMapScanner);
            Toggle(menu, "One memory scan per frame for charge/sim guns", Settings.CoalesceBulletScans);
            Toggle(menu, "Fast PlayerTimeScale lookups", Settings.FastPlayerTimeScale);
            Toggle(menu, "Fix PlayerTimeScale origin bug", Settings.FixTimeScaleBug);
            Toggle(menu, "Kill counter above players (Timed Deathmatch)", Settings.FixKillCounter);
            Toggle(menu, "Floating Ninja doesn't fire broken shots", Settings.FixFloatingNinja);
            Toggle(menu, "Cache object names in bullet visuals", Settings.CacheObjectNames);
            Toggle(menu, "Guards for known-broken card scripts", Settings.FixBrokenBehaviours);
            // Switching also calls DisplayModeApplier.Apply right away. Any display mode other
            // than Borderless reads as off, and off stores GameDefault.
            Toggle(menu, "Borderless fullscreen at native resolution", Settings.Display.Value == DisplayMode.Borderless, v => { Settings.Display.Value = v ? DisplayMode.Borderless : DisplayMode.GameDefault; DisplayModeApplier.Apply(); });
            // 1.7778 is about 16/9. Any positive aspect reads as on, and switching off stores 0.
            Toggle(menu, "Keep picked cards visible for 16:9 players", Settings.CardLayoutAspect.Value > 0f, v => Settings.CardLayoutAspect.Value = v ? 1.7778f : 0f);
            MenuHandler.CreateText(" ", menu, out _, 20);
            MenuHandler.CreateText("Benchmark: " + Settings.BenchKey.Value + " in the main menu. Report: BepInEx/Overdrive", menu, out _, 30, false);
        }

        /// <summary>
        /// The switch value is written straight into the config entry when it changes.
        /// </summary>
        private static void Toggle(GameObject menu, string label, ConfigEntry<bool> entry, bool live = false)
        {
            Toggle(menu, label, entry.Value, v => entry.Value = v);
        }

        /// <summary>
        /// The toggle starts at the given value, and onChange receives each new state.
        /// </summary>
        private static void Toggle(GameObject menu, string label, bool value, UnityEngine.Events.UnityAction<bool> onChange)
        {
            MenuHandler.CreateToggle(value, label, menu, onChange);
        }
    }
}
