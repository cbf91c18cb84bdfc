// Stand-in for the Tabholic mod: the Tab screen's stat categories and lines, each shown for a player when its condition holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Tabholic.Utils;

namespace Tabholic
{
    [BepInPlugin("tabholic.rounds", "Tabholic", "1.0.0")]
    public class TabholicPlugin : BaseUnityPlugin
    {
        public static readonly List<StatCategoryWrapper> Categories = new List<StatCategoryWrapper>();

        private void Awake() => RegisterCategory("Basic stats").Stats.Add(new StatWrapper("HP", p => true,
            p => p.GetComponent<CharacterData>().health.ToString("0") + "/" + p.data.maxHealth.ToString("0")));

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
