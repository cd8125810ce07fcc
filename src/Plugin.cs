/*
 * BepInEx entry point that switches the feature on only when the required plugin has exactly its
 * expected version and the optional plugin is either absent or at its expected version. Once
 * reflection finds the hooks it needs, it applies every Harmony patch in this assembly and removes
 * two of the required plugin's postfixes. It then writes a localized description and, each frame
 * while a world is loaded, ticks ShipNames, ShipDirectory and PortalTravel. It also provides
 * shared helpers for resolving the server peer, checking RPC senders, finding a sender's character
 * ZDO and picking text by language.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace WeldeTo;

[BepInPlugin(Guid, "WeldeTo", "1.0.1")]
[BepInDependency(ArtisanGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PovGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "calvetro.weldeto";
    private const string ArtisanGuid = "Dreanegade.Artisan_Mastery";
    internal const string PovGuid = "treextr.pathofvalheiman";

    private static readonly Version ArtisanVersion = new Version(1, 1, 2);
    private static readonly Version PovVersion = new Version(7, 5, 1);

    /// <summary>
    /// Set only after every check and the patching succeed, so Update stays idle on any early
    /// return from Awake.
    /// </summary>
    private bool enabledInWorld;

    private void Awake()
    {
        Version? artisan = VersionOf(ArtisanGuid);
        Version? pov = VersionOf(PovGuid);
        // Versions must match exactly. A missing required plugin gives null, and null != version
        // is true, so that case fails too. The optional plugin passes when absent or at exactly
        // its expected version.
        if (artisan != ArtisanVersion || pov != null && pov != PovVersion)
        {
            Logger.LogWarning(string.Format(
                "Requires Artisan Mastery {0} and, if installed, Path of Valheiman {1}. Found {2} and {3}; turned off.",
                ArtisanVersion, PovVersion, artisan?.ToString() ?? "none", pov?.ToString() ?? "none"));
            return;
        }
        // Looks up private types and methods of the required plugin by reflection. If any is
        // missing, the next check turns everything off before a single patch is applied.
        Assembly artisanAssembly = Chainloader.PluginInfos[ArtisanGuid].Instance.GetType().Assembly;
        MethodInfo? markPostfix = artisanAssembly.GetType("Artisan_Mastery.NavigationMarkPatch")?.GetMethod("Postfix", AccessTools.allDeclared);
        MethodInfo? syncPostfix = artisanAssembly.GetType("Artisan_Mastery.NavigationMarkShipUpgradeSyncPatch")?.GetMethod("Postfix", AccessTools.allDeclared);
        Type? upgrades = artisanAssembly.GetType("Artisan_Mastery.ShipUpgradeTable");
        MethodInfo? applyAll = upgrades == null ? null : AccessTools.DeclaredMethod(upgrades, "ApplyAllUpgrades");
        // BindOreRules is called only when the optional plugin is installed, because of
        // short-circuiting. A false result disables the plugin just like a missing hook.
        if (markPostfix == null || syncPostfix == null || applyAll == null || pov != null && !PortalTravel.BindOreRules())
        {
            Logger.LogWarning("The navigation mark or ore portal hooks are missing; turned off.");
            return;
        }
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // The required plugin's two postfixes are removed after this assembly's patches are
        // applied. Each Unpatch call targets only the given postfix method, so this assembly's own
        // patches on those targets stay in place.
        harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), markPostfix);
        harmony.Unpatch(applyAll, syncPostfix);
        // Writes the description into the currently loaded language table right away. The
        // MarkDescription postfix repeats this for every later SetupLanguage call.
        MarkDescription.Apply(Localization.instance, Localization.instance.GetSelectedLanguage());
        enabledInWorld = true;
        Logger.LogInfo("Artisan Mastery's map tracking was replaced by named ship destinations for unpaired portals.");
    }

    private void Update()
    {
        if (!enabledInWorld || !ZNet.instance) return;
        ShipNames.Tick();
        ShipDirectory.Tick();
        PortalTravel.TickProbe();
    }

    private static Version? VersionOf(string guid)
    {
        return Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ? info.Metadata.Version : null;
    }

    internal static long ServerPeer()
    {
        // On a client this is the server peer's uid, or 0 when no server peer exists. On the
        // server it is the local session id.
        if (!ZNet.instance.IsServer()) return ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        return ZDOMan.GetSessionID();
    }

    internal static bool FromServer(long sender)
    {
        // A sender of 0 never counts as the server, even when ServerPeer also returns 0 because no
        // server peer is known.
        return sender != 0L && sender == ServerPeer();
    }

    internal static ZDO CharacterOf(long sender)
    {
        ZNet net = ZNet.instance;
        // A sender equal to the local session id is this machine's own player, so its character id
        // comes from ZNet directly. An unknown peer gives ZDOID.None.
        ZDOID character = sender != ZDOMan.GetSessionID()
            ? net.GetPeer(sender)?.m_characterID ?? ZDOID.None
            : net.LocalPlayerCharacterID;
        return ZDOMan.instance.GetZDO(character);
    }

    internal static string Text(string ukrainian, string russian, string english, string? language = null)
    {
        // Any other language, including null when no Localization instance exists, gets the
        // English text.
        language ??= Localization.instance?.GetSelectedLanguage();
        if (language == "Ukrainian") return ukrainian;
        if (language == "Russian") return russian;
        return english;
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class NetAwake
    {
        /// <summary>
        /// Registers the three RPC handler sets after every ZNet.Awake, once per network session.
        /// </summary>
        private static void Postfix()
        {
            ShipNames.Register(ZRoutedRpc.instance);
            PortalTravel.Register(ZRoutedRpc.instance);
            ShipDirectory.Register(ZRoutedRpc.instance);
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    private static class MarkDescription
    {
        private static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> Translations =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");

        private static void Postfix(Localization __instance, string language)
        {
            Apply(__instance, language);
        }

        /// <summary>
        /// Writes straight into the private m_translations dictionary, replacing whatever text is
        /// already stored under this key.
        /// </summary>
        internal static void Apply(Localization localization, string language)
        {
            Translations(localization)["item_upgrade_ship_galleon_mark_description_DO"] = Text(
                "Дає змогу назвати галеон і потрапити на його палубу через непарний портал з таким самим тегом.",
                "Позволяет назвать галеон и попасть на его палубу через непарный портал с таким же тегом.",
                "Lets you name the Galleon and reach its deck through an unpaired portal with the same tag.",
                language);
        }
    }
}
