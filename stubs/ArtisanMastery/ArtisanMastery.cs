// Stand-in for the Artisan Mastery plug-in 1.1.2: ship upgrades kept on the ship, and the two
// navigation mark patches (map tracking) that WeldeTo replaces. They only print what they stand for.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace Artisan_Mastery;

[BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", "1.1.2")]
public sealed class ArtisanMastery : BaseUnityPlugin
{
    private void Awake() => new Harmony("Dreanegade.Artisan_Mastery").PatchAll(typeof(ArtisanMastery).Assembly);
}

public static class ShipUpgradeTable
{
    /// <summary>
    /// Each upgrade, by item name, becomes a bool on the ship's ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyAllUpgrades(Ship ship, params string[] items)
    {
        foreach (string item in items) ship.GetComponent<ZNetView>().GetZDO().Set(item.GetStableHashCode(), true);
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class NavigationMarkPatch
{
    private static void Postfix() => Console.WriteLine("Artisan Mastery: map tracking of marked ships started.");
}

[HarmonyPatch(typeof(ShipUpgradeTable), nameof(ShipUpgradeTable.ApplyAllUpgrades))]
internal static class NavigationMarkShipUpgradeSyncPatch
{
    private static void Postfix() => Console.WriteLine("Artisan Mastery: the ship's upgrades were synced to the map.");
}
