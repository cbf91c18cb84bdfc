namespace Overdrive
{
    /// <summary>Garbage collection: the game's own, or held back during battles (GcGovernor).</summary>
    internal enum GcMode
    {
        Vanilla,
        DeferDuringBattle,
    }

    /// <summary>Window mode. GameDefault leaves it to the game's own options.</summary>
    internal enum DisplayMode
    {
        GameDefault,
        Borderless,
        Exclusive,
        Windowed,
    }
}
