// Stand-in for the Tabholic mod: the Tab screen, with its stat categories and lines, each shown for a listed player when its condition holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Tabholic.Utils;
using UnityEngine;

namespace Tabholic
{
    [BepInPlugin("tabholic.rounds", "Tabholic", "1.0.0")]
    public class TabholicPlugin : BaseUnityPlugin
    {
        public static readonly List<StatCategoryWrapper> Categories = new List<StatCategoryWrapper>();
        /// <summary>Every player the Tab screen has shown, in the order they were first seen.</summary>
        private readonly List<Player> listed = new List<Player>();

        private void Awake() => RegisterCategory("Basic stats").Stats.Add(new StatWrapper("HP", p => true,
            p => p.GetComponent<CharacterData>().health.ToString("0") + "/" + p.data.maxHealth.ToString("0")));

        /// <summary>While Tab is held: a box per listed player with the categories that can show for it.</summary>
        private void OnGUI()
        {
            if (!Input.GetKey(KeyCode.Tab))
                return;
            listed.AddRange(PlayerManager.instance.players.Except(listed));
            for (int i = 0; i < listed.Count; i++)
            {
                Player player = listed[i];
                GUI.Box(new Rect(10f + 260f * i, 10f, 250f, 400f),
                    "Player " + (player.playerID + 1) + "\n" + string.Join("\n", Categories.Where(c => c.CanDisplay(player)).Select(c => c.Display(player))));
            }
        }

        public static StatCategoryWrapper RegisterCategory(string name)
        {
            var category = new StatCategoryWrapper { Name = name };
            Categories.Add(category);
            return category;
        }
    }
}

namespace Tabholic.Utils
{
    public class StatWrapper
    {
        public readonly string Name;
        private readonly Func<Player, bool> condition;
        private readonly Func<Player, string> display;

        public StatWrapper(string name, Func<Player, bool> condition, Func<Player, string> display)
        {
            Name = name;
            this.condition = condition;
            this.display = display;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDisplay(Player player) => condition(player);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Display(Player player) => Name + ": " + display(player);
    }

    public class StatCategoryWrapper
    {
        public string Name;
        public readonly List<StatWrapper> Stats = new List<StatWrapper>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDisplay(Player player) => Stats.Any(s => s.CanDisplay(player));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Display(Player player) => Name + "\n" + string.Join("\n", Stats.Where(s => s.CanDisplay(player)).Select(s => s.Display(player)));
    }
}
