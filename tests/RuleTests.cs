/*
 * Checks the rules one at a time: who may name a ship, when a dedicated server sends name
 * snapshots, and how the server answers a portal probe. It also covers what stops a departure, how
 * a client falls back to the game's portal, how failed trips end, how the deck search skips bad
 * spots, and how the palette tints and restores. Most tests hand in routed calls with Receive as
 * if from peer 1, 2 or 100 and read the answers off the wire. Host.VanillaTeleport.Runs tells
 * whether the game's own teleport went ahead.
 */
using System;
using System.Linq;
using Artisan_Mastery;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeldeTo.Tests;

[Collection("Game")]
public sealed class RuleTests
{
    /// <summary>
    /// Its arguments are the ship's ZDOID, then the new name.
    /// </summary>
    private const string Rename = "GRShipBeacon.Rename";

    [Fact]
    public void RenameNeedsTheMarkAndAFreeNameAndEmptyClears()
    {
        (Player player, _, Ship wolf) = Host.Seaside();
        Ship crow = World.Galleon(new Vector3(40f, 30f, 30f));
        ShipUpgradeTable.ApplyAllUpgrades(crow, World.Mark);
        Ship plain = World.Galleon(new Vector3(40f, 30f, -30f));
        Host.Type(player, World.Rudder(wolf), "Sea Wolf");
        // A second marked galleon asks for the same name in upper case and is refused, as names
        // are compared without case.
        Host.Type(player, World.Rudder(crow), "SEA WOLF");
        // A galleon without the mark is refused even when the rename arrives as a routed call from
        // peer 2.
        ZRoutedRpc.instance.Receive(2L, Rename, Host.Zdo(plain).m_uid, "Sea Hare");
        Assert.Equal(("Sea Wolf", "", ""), (ShipNames.Name(Host.Zdo(wolf)), ShipNames.Name(Host.Zdo(crow)), ShipNames.Name(Host.Zdo(plain))));
        // Typing only a space clears the name.
        Host.Type(player, World.Rudder(wolf), " ");
        Assert.Equal("", ShipNames.Name(Host.Zdo(wolf)));
    }

    [Fact]
    public void DedicatedServerSendsSnapshotsOnlyWhenNamesChange()
    {
        Host.Load();
        // A dedicated server with no local player; peer 2 joins before it subscribes.
        World.Start(dedicated: true);
        Ship ship = World.Galleon(new Vector3(40f, 30f, 0f));
        ShipUpgradeTable.ApplyAllUpgrades(ship, World.Mark);
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = 2L });
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        string[] Sent() => Host.Names((ZPackage)Host.LastSent("GRShipBeacon.Names")[0]);
        // A name given before the server started is indexed from the ship's ZDO.
        Host.Zdo(ship).Set("GRShipBeacon.Name".GetStableHashCode(), "Sea Wolf");
        // A tenth of a second is enough for the index to pick up the stored name.
        World.Run(0.1f);
        // Subscribing is answered at once with the current names.
        rpc.Receive(2L, "GRShipBeacon.SubscribeNames");
        Assert.Equal(new[] { "Sea Wolf" }, Sent());
        int sent = rpc.Wire.Count;
        // With nothing renamed, another 2.1 seconds send nothing more.
        World.Run(2.1f);
        Assert.Equal(sent, rpc.Wire.Count);
        rpc.Receive(2L, Rename, Host.Zdo(ship).m_uid, "Sea Crow");
        World.Run(2.1f);
        Assert.Equal(new[] { "Sea Crow" }, Sent());
        rpc.Receive(2L, Rename, Host.Zdo(ship).m_uid, "");
        World.Run(2.1f);
        // The rename and the clearing add two calls in all, one snapshot each, and the last
        // snapshot is empty.
        Assert.Equal(sent + 2, rpc.Wire.Count);
        Assert.Empty(Sent());
    }

    [Fact]
    public void ServerProbeFindsOnlyANamedShipForAPlayerAtALonePortal()
    {
        (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
        Host.Type(player, World.Rudder(ship), "Sea Wolf");
        Host.Type(player, portal, "Sea Wolf");
        // This ZDO stands for peer 2's character, 50 from the portal along z.
        ZDO character = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 31f, 50f), 0);
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = 2L, m_characterID = character.m_uid });
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        int Probe(int token)
        {
            rpc.Receive(2L, "GRShipBeacon.Probe", token, Host.Zdo(portal).m_uid);
            // Destination's arguments start with the echoed token, then the result.
            return (int)Host.LastSent("GRShipBeacon.Destination")[1];
        }
        int Refresh(int token)
        {
            int sent = rpc.Wire.Count;
            rpc.Receive(2L, "GRShipBeacon.Refresh", token, true);
            // -1 means the server sent no answer.
            return rpc.Wire.Count == sent ? -1 : (int)Host.LastSent("GRShipBeacon.Destination")[1];
        }
        // Result codes as the Destination call carries them.
        const int NoShip = 0, Found = 1, Confirmed = 3, Gone = 4;

        // The character is 50 away, so no ship is found, and refreshing token 1 gets no answer.
        Assert.Equal(NoShip, Probe(1));
        Assert.Equal(-1, Refresh(1));
        // Moved to 3 from the portal, the character is found. Only the token of that probe, 2, is
        // confirmed; token 3 gets no answer.
        character.SetPosition(new Vector3(0f, 31f, 3f));
        Assert.Equal(Found, Probe(2));
        Assert.Equal(-1, Refresh(3));
        Assert.Equal(Confirmed, Refresh(2));
        // A portal linked to any ZDO finds no ship, and token 2 is answered no more.
        Host.Zdo(portal).SetConnection(ZDOExtraData.ConnectionType.Portal, character.m_uid);
        Assert.Equal(NoShip, Probe(4));
        Assert.Equal(-1, Refresh(2));
        Host.Zdo(portal).SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        // A second portal with the same tag also means no ship; it is destroyed afterwards, so
        // only the first portal carries the tag again.
        TeleportWorld twin = World.Portal(new Vector3(10f, 31f, 0f));
        Host.Type(player, twin, "Sea Wolf");
        Assert.Equal(NoShip, Probe(5));
        ZNetScene.instance.Destroy(twin.gameObject);
        Host.Type(player, portal, "Sea Crow");
        Assert.Equal(NoShip, Probe(6));

        Host.Type(player, portal, "Sea Wolf");
        Assert.Equal(Found, Probe(7));
        // Renaming the found ship makes a refresh report Gone; renamed back, it is found again.
        rpc.Receive(2L, Rename, Host.Zdo(ship).m_uid, "Sea Hare");
        Assert.Equal(Gone, Refresh(7));
        rpc.Receive(2L, Rename, Host.Zdo(ship).m_uid, "Sea Wolf");
        Assert.Equal(Found, Probe(8));
        // Clearing the mark flag on the ZDO also makes it Gone, and a new probe finds nothing.
        Host.Zdo(ship).Set(World.Mark.GetStableHashCode(), false);
        Assert.Equal(Gone, Refresh(8));
        Assert.Equal(NoShip, Probe(9));
    }

    [Fact]
    public void DepartureStopsWithTheGamesMessageAndStaleRepliesGoBackToTheGame()
    {
        (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
        Host.Type(player, World.Rudder(ship), "Sea Wolf");
        Host.Type(player, portal, "Sea Wolf");
        // The blocks are not undone between cases, so each runs with the earlier ones still in
        // force, and the newest block's message must be the last shown.
        foreach ((Action block, string message) in new (Action, string)[]
        {
            (() => player.m_nonTeleportableItems = 1, "$msg_noteleport"),
            (() =>
            {
                RandEventSystem.instance.m_bossEvent = "army";
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBossPortals);
            }, "$msg_blockedbyboss"),
            (() => ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals), "$msg_blocked")
        })
        {
            block();
            World.StepIn(player, portal);
            Assert.False(player.IsTeleporting());
            Assert.Equal(message, MessageHud.instance.m_shown.Last());
        }

        (player, portal, _) = Host.Seaside(server: false);
        int runs = Host.VanillaTeleport.Runs;
        Host.Type(player, portal, "Sea Wolf");
        World.StepIn(player, portal);
        // The tag changes while the probe is out, so the reply for ‘Sea Wolf’ is stale, and the
        // game's own teleport runs once instead.
        Host.Type(player, portal, "Sea Crow");
        Host.Reply(1, "Sea Wolf");
        Assert.Equal(runs + 1, Host.VanillaTeleport.Runs);
        Host.Type(player, portal, "Sea Wolf");
        World.StepIn(player, portal);
        // Here the player walks 5 away before the reply: the game's teleport does not run and the
        // player is not teleporting.
        player.transform.position += Vector3.forward * 5f;
        Host.Reply(1, "Sea Wolf");
        Assert.Equal(runs + 1, Host.VanillaTeleport.Runs);
        Assert.False(player.IsTeleporting());
    }

    [Fact]
    public void WithoutAnAnswerOrWithNoShipThePortalWorksAsInTheGame()
    {
        (Player player, TeleportWorld portal, _) = Host.Seaside(server: false);
        int runs = Host.VanillaTeleport.Runs;
        Host.Type(player, portal, "Sea Wolf");
        World.StepIn(player, portal);
        // With no reply, the game's teleport has not run after 2.9 seconds but has by 3.1, so the
        // client gives up waiting for the server between the two.
        World.Run(2.9f);
        Assert.Equal(runs, Host.VanillaTeleport.Runs);
        World.Run(0.2f);
        Assert.Equal(runs + 1, Host.VanillaTeleport.Runs);
        World.StepIn(player, portal);
        // A NoShip reply hands the step to the game's teleport at once.
        Host.Reply(0, "");
        Assert.Equal(runs + 2, Host.VanillaTeleport.Runs);
    }

    [Fact]
    public void FailedTripsTakeThePlayerBackWithTheReason()
    {
        const string gone = "The ship is no longer available: it was destroyed, renamed, or lost its mark.";
        foreach ((Action<Ship> fail, string message) in new (Action<Ship>, string)[]
        {
            (ship => ZRoutedRpc.instance.Receive(1L, Rename, Host.Zdo(ship).m_uid, "Sea Hare"), gone),
            (ship => ZNetScene.instance.Destroy(ship.gameObject), gone),
            (ship => Object.Destroy(GameObject.Find("Deck")!), "Could not find a safe place on the deck.")
        })
        {
            (Player player, TeleportWorld portal, Ship ship) = Host.Seaside();
            Host.Type(player, World.Rudder(ship), "Sea Wolf");
            Host.Type(player, portal, "Sea Wolf");
            World.Run(2.1f);
            World.StepIn(player, portal);
            Vector3 start = player.transform.position;
            World.Run(1f);
            // Each failure comes one second into the trip. World.Travel then carries the trip on,
            // and the player must be back where they stood after stepping in, with the reason
            // shown.
            fail(ship);
            World.Travel(player);
            Assert.Equal(start, player.transform.position);
            Assert.Equal(message, MessageHud.instance.m_shown.Last());
        }
    }

    [Fact]
    public void DeckPassesOverBadSpotsForTheNextSample()
    {
        // Each case spoils the first sample, 1.8 ahead of the middle; a plank on the next, 0.76 to
        // the side, is clear.
        var plank = new Vector3(0.6f, 0.2f, 0.6f);
        // Every case keeps the plank, so the search must pass over the spoiled first sample and
        // settle on the plank.
        foreach (string spoiled in new[] { "slope", "waterline", "head room", "other ship" })
        {
            Ship ship = Host.Seaside().Ship;
            Transform hull = ship.transform;
            Object.Destroy(GameObject.Find("Deck")!);
            World.Box(hull, "Plank", "vehicle", new Vector3(0.76f, 1f, 1.8f), plank);
            // Spoilers: a box tilted 60 degrees, one sunk to -0.05 in the hull, a hull floor under
            // a piece at world height 32, or a raft with its own Rigidbody.
            if (spoiled == "slope") World.Box(hull, "Ramp", "vehicle", new Vector3(0f, 1f, 1.8f), plank).transform.localRotation = Quaternion.Euler(60f, 0f, 0f);
            if (spoiled == "waterline") World.Box(hull, "Bilge", "vehicle", new Vector3(0f, -0.05f, 1.8f), plank);
            if (spoiled == "head room")
            {
                World.Box(hull, "Floor", "vehicle", new Vector3(0f, 1f, 1.8f), plank);
                World.Box(null, "Bridge", "piece", new Vector3(40f, 32f, 1.8f), plank);
            }
            if (spoiled == "other ship") World.Box(null, "Raft", "vehicle", new Vector3(40f, 31f, 1.8f), plank).gameObject.AddComponent<Rigidbody>();
            Assert.True(Deck.TryFind(ship, out Vector3 spot), spoiled);
            // The spot's x and z are the ship's 40 and 0 plus the plank's offsets of 0.76 and 1.8.
            // It is compared as printed.
            Assert.Equal("(40.76, 31.25, 1.80)", spot.ToString());
        }
    }

    [Fact]
    public void PaletteTintKeepsScaleAndAlphaAndRestoreUndoesEveryChange()
    {
        Color core = PortalPalette.Core;
        // With green at 3 as the largest channel, Core is tripled; with every channel within 0 to
        // 1, Core keeps its brightness. In both cases alpha comes from the tint.
        Assert.Equal(new Color(core.r * 3f, core.g * 3f, core.b * 3f, 0.8f), PortalPalette.Tint(core, new Color(1f, 3f, 0.5f, 0.8f)));
        Assert.Equal(core with { a = 0.4f }, PortalPalette.Tint(core, new Color(0.2f, 0.9f, 0.1f, 0.4f)));

        // The effect built next holds everything Restore must put back: start colours, the
        // lifetime gradient, the speed colour, force, two material slots with a property block on
        // slot 1, and a light.
        World.Start();
        var effect = new GameObject("Effect");
        ParticleSystem particles = effect.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.5f, 0.1f, 0f), new Color(1f, 0.3f, 0f));
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.2f, 0f), 0f) }, new[] { new GradientAlphaKey(1f, 0f) });
        ParticleSystem.ColorOverLifetimeModule lifetime = particles.colorOverLifetime;
        (lifetime.enabled, lifetime.color) = (true, new ParticleSystem.MinMaxGradient(gradient));
        ParticleSystem.ColorBySpeedModule speed = particles.colorBySpeed;
        (speed.enabled, speed.color) = (true, new ParticleSystem.MinMaxGradient(new Color(0.2f, 0.2f, 1f)));
        ParticleSystem.ForceOverLifetimeModule force = particles.forceOverLifetime;
        force.x = 2f;
        int tint = Shader.PropertyToID("_Color");
        var material = new Material();
        material.SetColor(tint, new Color(1f, 0f, 0f));
        Renderer renderer = effect.AddComponent<Renderer>();
        renderer.sharedMaterials = new[] { material, material };
        var block = new MaterialPropertyBlock();
        block.SetColor(tint, new Color(0f, 1f, 0f));
        renderer.SetPropertyBlock(block, 1);
        Light light = effect.AddComponent<Light>();
        // State flattens all of that into one string, with slot 0's block reduced to whether it is
        // empty.
        string State()
        {
            renderer.GetPropertyBlock(block, 0);
            bool empty = block.isEmpty;
            renderer.GetPropertyBlock(block, 1);
            return string.Join(";", main.startColor.colorMin, main.startColor.colorMax, lifetime.color.gradient.colorKeys[0].color, speed.color.color, force.enabled, force.space,
                force.x, light.color, empty, block.GetColor(tint));
        }

        string before = State();
        var palette = new PortalPalette();
        palette.Add(effect, Vector3.forward);
        // Add must change something, and Restore must bring back exactly the string from before.
        Assert.NotEqual(before, State());
        palette.Restore();
        Assert.Equal(before, State());
    }
}
