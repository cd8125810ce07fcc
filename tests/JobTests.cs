/*
 * Drives whole features only as a player and the network would: interacting, typing, letting game
 * time pass with World.Run and handing in routed calls. Each test then checks hover text, wire
 * traffic, colours or positions. The "Game" collection stops xUnit from running these alongside
 * the other test class, as both share the static game and network instances.
 */
using System.Linq;
using System.Reflection;
using Artisan_Mastery;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WeldeTo.Tests;

[Collection("Game")]
public sealed class JobTests
{
    [Fact]
    public void LoadsOnlyBesideArtisanMastery112()
    {
        MethodInfo sceneAwake = AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake");
        MethodInfo applyAll = AccessTools.DeclaredMethod(typeof(ShipUpgradeTable), "ApplyAllUpgrades");
        Host.Unload();
        Chainloader.Load(typeof(ArtisanMastery).Assembly);
        // Artisan Mastery is loaded first, and its recorded version is changed to 1.1.3 before the
        // plug-in loads. The plug-in therefore stays listed but patches nothing, and
        // ZNetScene.Awake keeps a single postfix.
        Chainloader.PluginInfos[Host.ArtisanGuid].Metadata = new BepInPlugin(Host.ArtisanGuid, "Artisan Mastery", "1.1.3");
        Chainloader.Load(typeof(Plugin).Assembly);
        Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.Single(Harmony.GetPatchInfo(sceneAwake).Postfixes);

        Host.Unload();
        // With the matching version from Host.Load, ZNetScene.Awake and ApplyAllUpgrades end with
        // no postfixes. The plug-in then owns patches on the player's and the portal's teleport
        // updates.
        Host.Load();
        Assert.Empty(Harmony.GetPatchInfo(sceneAwake).Postfixes);
        Assert.Empty(Harmony.GetPatchInfo(applyAll).Postfixes);
        MethodInfo updateTeleport = AccessTools.DeclaredMethod(typeof(Player), "UpdateTeleport");
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(updateTeleport).Owners);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(TeleportWorld), "UpdatePortal")).Owners);
    }

    [Fact]
    public void MarkDescriptionFollowsEachLanguage()
    {
        Host.Load();
        // Each language is recognised by the opening words of the mark's description; English
        // comes last, so the shared localization is left in English.
        foreach ((string language, string start) in new[] { ("Ukrainian", "Дає змогу"), ("Russian", "Позволяет"), ("English", "Lets you") })
        {
            Localization.instance.SetupLanguage(language);
            Assert.StartsWith(start, Localization.instance.Localize("$item_upgrade_ship_galleon_mark_description_DO"));
        }
    }

    [Fact]
    public void MarkedGalleonTakesTheNameTypedAtItsRudder()
    {
        (Player player, _, Ship ship) = Host.Seaside();
        ShipControlls rudder = World.Rudder(ship);
        // Spaces around the typed name are dropped: "  Sea Wolf " shows as ‘Sea Wolf’, and the
        // marked rudder's hint no longer mentions steering.
        Host.Type(player, rudder, "  Sea Wolf ");
        Assert.EndsWith("Ship ‘Sea Wolf’ — [Alt + $KEY_Use] rename", rudder.GetHoverText());
        Assert.DoesNotContain("steering", rudder.GetHoverText());
    }

    [Fact]
    public void DirectoryMatchesNamesOnTheHostAndOnAClient()
    {
        (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
        Host.Type(player, portal, "Sea Wolf");
        // After each naming, 2.1 seconds of game time pass before a portal's hover text is
        // checked.
        World.Run(2.1f);
        Host.Type(player, World.Rudder(ship), "Sea Wolf");
        World.Run(2.1f);
        Assert.Contains("→ Ship ‘Sea Wolf’", portal.GetHoverText());

        (player, portal, _) = Host.Seaside(server: false);
        // On a client the only call at start is one subscription to peer 100, its server.
        Assert.Equal((100L, "GRShipBeacon.SubscribeNames"), ZRoutedRpc.instance.Wire.Select(s => (s.Target, s.Method)).Single());
        Host.Type(player, portal, "sea wolf");
        // A snapshot from peer 3, which is not the server, changes nothing. The same snapshot from
        // 100 does, and the lower-case tag still matches ‘Sea Wolf’.
        ZRoutedRpc.instance.Receive(3L, "GRShipBeacon.Names", Host.Snapshot("Sea Wolf"));
        Assert.DoesNotContain("→", portal.GetHoverText());
        ZRoutedRpc.instance.Receive(100L, "GRShipBeacon.Names", Host.Snapshot("Sea Wolf"));
        Assert.Contains("→ Ship ‘Sea Wolf’", portal.GetHoverText());
    }

    [Fact]
    public void NamedShipPortalTakesTheSeaColoursUntilRetagged()
    {
        (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
        // The portal's colours are saved before any naming, to be compared after retagging.
        Color glow = portal.m_colorTargetfound;
        GameObject effect = portal.m_target_found!.gameObject;
        Light light = effect.GetComponent<Light>();
        Color lit = light.color;
        ParticleSystem.MinMaxGradient start = effect.GetComponent<ParticleSystem>().main.startColor;
        var block = new MaterialPropertyBlock();
        Host.Type(player, World.Rudder(ship), "Sea Wolf");
        // The tag differs from the ship's name in case and spaces and still links to it.
        Host.Type(player, portal, " SEA wolf ");
        World.Run(2.1f);

        Assert.Contains("[$piece_portal_connected]", portal.GetHoverText());
        Assert.EndsWith("\n→ Ship ‘Sea Wolf’ (one-way only)", portal.GetHoverText());
        Assert.True(portal.m_target_found.m_active);
        Assert.Equal(PortalPalette.Core, light.color);
        // The particles' start colours are blended to Core, so they are compared as printed.
        Assert.Equal(PortalPalette.Core.ToString(), effect.GetComponent<ParticleSystem>().main.startColor.color.ToString());
        ParticleSystem flash = GameObject.Find("vfx_portal_connected")!.GetComponent<ParticleSystem>();
        Assert.Equal(PortalPalette.Core.ToString(), flash.main.startColor.color.ToString());
        effect.GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block, 0);
        // The emission colour in the renderer's first property block is Core doubled: its red is 2
        // × Core.r, to four decimal places.
        Assert.Equal(PortalPalette.Core.r * 2f, block.GetColor(Shader.PropertyToID("_EmissionColor")).r, 4);
        // The glow colour's blue lands between 0.5 and 0.9.
        Assert.InRange(portal.m_colorTargetfound.b, 0.5f, 0.9f);

        Host.Type(player, portal, "Sea Crow");
        // Clearing shows within 0.1 seconds, where finding the ship took 2.1.
        World.Run(0.1f);
        Assert.DoesNotContain("→", portal.GetHoverText());
        Assert.False(portal.m_target_found.m_active);
        // A tag no ship carries restores each saved colour, turns the flash back to white and
        // empties the property block.
        Assert.Equal((glow, lit, start), (portal.m_colorTargetfound, light.color, effect.GetComponent<ParticleSystem>().main.startColor));
        Assert.Equal(new Color(1f, 1f, 1f), flash.main.startColor.color);
        effect.GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);
    }

    [Fact]
    public void SteppingInLandsOnTheMovingGalleonsDeck()
    {
        (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
        Host.Type(player, World.Rudder(ship), "Sea Wolf");
        Host.Type(player, portal, "Sea Wolf");
        World.Run(2.1f);
        World.StepIn(player, portal);
        // At most 3000 frames of 0.02 s, 60 s of game time. The galleon drifts 0.02 a frame, 1 per
        // second, so ending past x 47 from its start at 40 means the player was still teleporting
        // after about 350 frames.
        for (int frame = 0; frame < 3000 && player.IsTeleporting(); frame++)
        {
            ship.transform.position += new Vector3(0.02f, 0f, 0f);
            Engine.RunFrame(0.02f);
            // Held above the ship while the teleport waits.
            if (frame == 300) Assert.Equal(ship.transform.position.x, player.transform.position.x, 3);
        }
        Assert.True(ship.transform.position.x > 47f);
        // The player ends on the deck of the ship that moved, and the game's portal-use statistic
        // counts exactly one trip.
        Assert.True(World.OnDeck(player, ship));
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);
    }
}
