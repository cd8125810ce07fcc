// Stand-in for the Path of Valheiman plug-in 7.5.1: its ore rule for portals, which here lets
// every trip through.
using System;
using BepInEx;

namespace PassiveTree;

[BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "7.5.1")]
public sealed class PathOfValheiman : BaseUnityPlugin
{
}

public static class Conveniences
{
    public static class PortalOre
    {
        // Runs the travel it is given and returns its result.
        public static bool Through(TeleportWorld portal, Func<bool> travel) => travel();
    }
}
