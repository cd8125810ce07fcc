using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldeTo;

/// <summary>
/// Names of ships that carry Artisan Mastery's navigation mark. A name lives on the ship's ZDO,
/// written only by the server, which also keeps an index of the named ships.
/// </summary>
internal static class ShipNames
{
    private const string RenameRpc = "GRShipBeacon.Rename";

    /// <summary>
    /// The portal tag's character limit, so that every name fits in a tag.
    /// </summary>
    private const int MaxLength = 10;

    private static readonly int MarkKey = "item_upgrade_ship_galleon_mark".GetStableHashCode();
    private static readonly int NameKey = "GRShipBeacon.Name".GetStableHashCode();
    private static readonly HashSet<ZDOID> Named = new HashSet<ZDOID>();
    private static readonly List<ZDO> Found = new List<ZDO>();
    private static float nextIndex;

    internal static bool HasMark(ZDO? ship) => ship != null && ship.GetBool(MarkKey);

    internal static string Name(ZDO? ship) => ship?.GetString(NameKey, "") ?? "";

    internal static IEnumerable<ZDOID> NamedShips() => Named;

    internal static ZDO? Find(string name, bool marked)
    {
        foreach (ZDOID id in Named)
        {
            ZDO? ship = ZDOMan.instance.GetZDO(id);
            if (ship != null && (!marked || HasMark(ship)) && string.Equals(Name(ship), name, StringComparison.OrdinalIgnoreCase)) return ship;
        }
        return null;
    }

    internal static void Register(ZRoutedRpc rpc)
    {
        // A new world starts with an empty index, rebuilt by the next Tick.
        Named.Clear();
        nextIndex = 0;
        rpc.Register<ZDOID, string>(RenameRpc, ReceiveRename);
    }

    internal static void Tick()
    {
        if (!ZNet.instance.IsServer() || Time.unscaledTime < nextIndex) return;
        nextIndex = Time.unscaledTime + 5f;
        // Rebuilt from every ship in the world, so names given before a restart are found.
        Named.Clear();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab.GetComponent<Ship>()) continue;
            Found.Clear();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab.name, Found, ref index)) { }
            foreach (ZDO ship in Found) if (Name(ship).Length != 0) Named.Add(ship.m_uid);
        }
    }

    private static void ReceiveRename(long sender, ZDOID id, string name)
    {
        ZDO? ship = ZDOMan.instance.GetZDO(id);
        if (!ZNet.instance.IsServer() || !HasMark(ship)) return;
        name = name.Trim();
        // A ship may change the case of its own name, but not take another ship's.
        ZDO? holder = Find(name, false);
        if (holder != null && holder != ship) return;
        ship!.Set(NameKey, name);
        // An empty name clears it.
        if (name.Length == 0) Named.Remove(id);
        else Named.Add(id);
    }

    private static ZDO? ShipOf(ShipControlls rudder) => rudder.m_ship ? rudder.m_ship.GetComponent<ZNetView>().GetZDO() : null;

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    private static class RudderHover
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            ZDO? ship = ShipOf(__instance);
            if (!HasMark(ship)) return;
            string format = Plugin.Text("Корабель «{0}» — [Alt + {1}] перейменувати", "Корабль «{0}» — [Alt + {1}] переименовать",
                "Ship ‘{0}’ — [Alt + {1}] rename");
            __result = __result + "\n" + string.Format(format, Name(ship).RemoveRichTextTags(), Localization.instance.Localize("$KEY_Use"));
        }
    }

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    private static class RudderRename
    {
        /// <summary>
        /// Alt + use on a marked ship's rudder asks for a name instead of taking the helm.
        /// </summary>
        private static bool Prefix(ShipControlls __instance, bool alt, ref bool __result)
        {
            ZDO? ship = ShipOf(__instance);
            if (!alt || !HasMark(ship)) return true;
            TextInput.instance.RequestText(new NameInput(ship!.m_uid), Plugin.Text("Назва корабля", "Название корабля", "Ship name"), MaxLength);
            __result = true;
            return false;
        }
    }

    private sealed class NameInput : TextReceiver
    {
        private readonly ZDOID ship;

        internal NameInput(ZDOID ship)
        {
            this.ship = ship;
        }

        public string GetText() => Name(ZDOMan.instance.GetZDO(ship));

        /// <summary>
        /// Only the server renames, so the text goes to it.
        /// </summary>
        public void SetText(string text)
        {
            long server = Plugin.ServerPeer();
            if (server != 0) ZRoutedRpc.instance.InvokeRoutedRPC(server, RenameRpc, ship, text);
        }
    }
}
