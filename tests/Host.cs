/*
 * Builds the world the tests run in. Load brings in the plug-ins once and counts runs of the
 * game's own portal code. Seaside then starts a fresh session and places a player, a portal and a
 * marked galleon. The other helpers act for the player or for the network: they type at a rudder
 * or portal, hand in a server's answer, and build or read the routed calls the tests check on the
 * wire.
 */
using System.Linq;
using Artisan_Mastery;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using WeldeTo;

namespace WeldeTo.Tests;

/// <summary>
/// Plays the host for the tests: the plug-ins loaded once, and a fresh seaside world for each test.
/// </summary>
internal static class Host
{
    internal const string ArtisanGuid = "Dreanegade.Artisan_Mastery";

    internal static void Load()
    {
        // Any patch left under the plug-in's Guid means the plug-ins are already in. Otherwise
        // Unload first clears what a test such as the version check left behind.
        if (Harmony.HasAnyPatches(Plugin.Guid)) return;
        Unload();
        World.LoadPlugins(true);
        new Harmony("tests").CreateClassProcessor(typeof(VanillaTeleport)).Patch();
    }

    internal static void Unload()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values) if (info.Instance) Object.Destroy(info.Instance.gameObject);
        Chainloader.PluginInfos.Clear();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        new Harmony(ArtisanGuid).UnpatchAll(ArtisanGuid);
    }

    /// <summary>
    /// A player 8 from a portal on the shore, and a marked galleon 40 away at sea.
    /// </summary>
    internal static (Player Player, TeleportWorld Portal, Ship Ship) Seaside(bool server = true)
    {
        Load();
        World.Start(server, session: server ? 1L : 7L);
        // As a client the session is 7, and its only peer, 100, is the server, since GetServerPeer
        // takes a client's first peer.
        if (!server) ZNet.instance.AddPeer(new ZNetPeer { m_uid = 100L });
        Localization.instance.SetupLanguage("English");
        MessageHud.instance.m_shown.Clear();
        RandEventSystem.instance.m_bossEvent = null;
        Player player = World.LocalPlayer(new Vector3(0f, 31f, 8f));
        TeleportWorld portal = World.Portal(new Vector3(0f, 31f, 0f));
        Ship ship = World.Galleon(new Vector3(40f, 30f, 0f));
        ShipUpgradeTable.ApplyAllUpgrades(ship, World.Mark);
        return (player, portal, ship);
    }

    internal static void Type(Player player, Component target, string text)
    {
        // The rudder is used with alt set, the Alt + Use rename in its hover text; a portal gets a
        // plain use.
        if (target is ShipControlls rudder) rudder.Interact(player, false, true);
        else ((TeleportWorld)target).Interact(player, false, false);
        TextInput.instance.Type(text);
    }

    internal static ZDO Zdo(Component target) => target.GetComponent<ZNetView>().GetZDO();

    internal static object[] LastSent(string method) => ZRoutedRpc.instance.Wire.Last(sent => sent.Method == method).Args;

    internal static ZPackage Snapshot(params string[] names)
    {
        var snapshot = new ZPackage();
        snapshot.Write(names.Length);
        foreach (string name in names) snapshot.Write(name);
        return snapshot;
    }

    /// <summary>
    /// The client's server answers its last probe.
    /// </summary>
    internal static void Reply(int result, string name) =>
        ZRoutedRpc.instance.Receive(100L, "GRShipBeacon.Destination", (int)LastSent("GRShipBeacon.Probe")[0], result, new ZDOID(1L, 1u), name, new Vector3(40f, 30f, 0f), Quaternion.identity);

    internal static string[] Names(ZPackage snapshot)
    {
        // Rewinds first, so a package that was just written or already read is read from its
        // count.
        snapshot.SetPos(0);
        return Enumerable.Range(0, snapshot.ReadInt()).Select(_ => snapshot.ReadString()).ToArray();
    }

    /// <summary>
    /// Counts the times the game's own portal code ran.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class VanillaTeleport
    {
        internal static int Runs;

        private static void Postfix(bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the game's Teleport, so only runs of
            // the game's own body are counted.
            if (__runOriginal) Runs++;
        }
    }
}
