/*
 * Lets a player step through an unlinked portal whose tag names a marked ship and be teleported
 * onto that ship's deck, with the server deciding each request. A Harmony prefix on
 * TeleportWorld.Teleport sends the server a probe stamped with a token. The server checks
 * distance, tag and ship, stores a short lease and replies, and the client then either replays the
 * normal portal or starts a ship trip. During the teleport screen, a prefix on
 * Player.UpdateTeleport steers toward the moving ship, polls the server each second and holds the
 * teleport until a deck spot is confirmed or a deadline passes. ShipDirectory separately keeps a
 * case-insensitive list of ship names on the server and pushes snapshots to subscribed clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace WeldeTo
{
    /// <summary>
    /// probe and trip are client state, and Leases is server state; a host that is both uses all of
    /// them.
    /// </summary>
    internal static class PortalTravel
    {
        private const string ProbeRpc = "GRShipBeacon.Probe";
        private const string RefreshRpc = "GRShipBeacon.Refresh";
        private const string ReplyRpc = "GRShipBeacon.Destination";
        private const float PortalRadius = 8f;
        /// <summary>
        /// Replies travel as int and are cast back in ReceiveReply, so this order must be the same
        /// on both ends.
        /// </summary>
        private enum Reply { NoShip, Found, Moving, Confirmed, Gone }
        /// <summary>
        /// Shape of the optional external Through method: when bound, it wraps the teleport call
        /// and returns whether the teleport started.
        /// </summary>
        private delegate bool OreTravel(TeleportWorld portal, Func<bool> travel);
        private static OreTravel throughOrePortal;
        private static int sequence;
        private static float nextLeaseSweep;
        /// <summary>
        /// True only while Replay runs the vanilla teleport, so AtPortal lets that call through
        /// instead of probing again.
        /// </summary>
        private static bool replaying;
        /// <summary>
        /// Server-side, at most one per peer: the ship promised by that peer's last successful
        /// probe, keyed to the token the client later refreshes with.
        /// </summary>
        private static readonly Dictionary<long, Lease> Leases = new Dictionary<long, Lease>();
        private static readonly List<long> ExpiredLeases = new List<long>();
        private static Probe probe;
        private static Trip trip;

        /// <summary>
        /// Looks up a static Through(TeleportWorld, Func&lt;bool&gt;) returning bool on a type
        /// found by name. If it is absent, this returns false and leaves the delegate null, and
        /// Depart then teleports directly.
        /// </summary>
        internal static bool BindOreRules()
        {
            Type portalOre = AccessTools.TypeByName("PassiveTree.Conveniences+PortalOre");
            MethodInfo through = portalOre == null ? null : AccessTools.DeclaredMethod(portalOre, "Through", new[] { typeof(TeleportWorld), typeof(Func<bool>) });
            if (through == null || through.ReturnType != typeof(bool)) return false;
            throughOrePortal = (OreTravel)Delegate.CreateDelegate(typeof(OreTravel), through);
            return true;
        }

        /// <summary>
        /// All client and server state is cleared before the three RPCs are registered, so nothing
        /// from a previous session carries over.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            probe = null;
            trip = null;
            Leases.Clear();
            ExpiredLeases.Clear();
            nextLeaseSweep = 0;
            rpc.Register<int, ZDOID>(ProbeRpc, ReceiveProbe);
            rpc.Register<int, bool>(RefreshRpc, ReceiveRefresh);
            rpc.Register<int, int, ZDOID, string, Vector3, Quaternion>(ReplyRpc, ReceiveReply);
        }

        /// <summary>
        /// A portal qualifies only when it is not linked, has a non-blank tag and uses one of the
        /// game's portal prefabs; both client and server apply this test.
        /// </summary>
        private static bool Eligible(ZDO portal)
        {
            if (portal == null || !portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() || string.IsNullOrWhiteSpace(portal.GetString(ZDOVars.s_tag))) return false;
            return IsVanillaPortal(portal);
        }

        internal static bool IsVanillaPortal(ZDO portal)
        {
            if (portal == null || Game.instance == null) return false;
            int prefab = portal.GetPrefab();
            foreach (GameObject item in Game.instance.m_portalPrefabs)
                if (item.name.GetStableHashCode() == prefab) return true;
            return false;
        }

        /// <summary>
        /// A probe unanswered after its 3-second deadline falls back to the vanilla teleport, and
        /// at most every 5 seconds expired leases are dropped.
        /// </summary>
        internal static void TickProbe()
        {
            float now = Time.unscaledTime;
            if (probe != null && now > probe.Deadline) Replay(TakeProbe());
            if (Leases.Count == 0 || now < nextLeaseSweep) return;
            nextLeaseSweep = now + 5f;
            // Keys are gathered first and removed afterwards because a Dictionary cannot be
            // changed while it is enumerated.
            foreach (KeyValuePair<long, Lease> item in Leases) if (now > item.Value.Deadline) ExpiredLeases.Add(item.Key);
            foreach (long peer in ExpiredLeases) Leases.Remove(peer);
            ExpiredLeases.Clear();
        }

        /// <summary>
        /// Any old lease for the sender is removed first, so a failed probe leaves none behind. The
        /// sender's character must be within 8 units of the portal.
        /// </summary>
        private static void ReceiveProbe(long sender, int token, ZDOID id)
        {
            if (!ZNet.instance.IsServer()) return;
            Leases.Remove(sender);
            ZDO portal = ZDOMan.instance.GetZDO(id), character = Plugin.CharacterOf(sender);
            ZDO ship = null;
            if (character != null && Eligible(portal) && Near(character.GetPosition(), portal.GetPosition()))
            {
                string tag = portal.GetString(ZDOVars.s_tag);
                ship = ShipNames.Find(tag.Trim(), true);
                if (ship != null)
                {
                    // If another portal with exactly the same tag is unlinked, or is linked back
                    // to this one, the ship match is dropped and NoShip is sent.
                    foreach (ZDO peerPortal in ZDOMan.instance.GetPortalList())
                    {
                        if (peerPortal == portal || peerPortal.GetString(ZDOVars.s_tag) != tag) continue;
                        ZDOID linked = peerPortal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                        if (linked.IsNone() || linked == id) { ship = null; break; }
                    }
                }
            }
            // The lease keeps the ship's id and current name, so ReceiveRefresh can detect a
            // rename or a lost mark; it lasts 45 seconds.
            if (ship != null) Leases[sender] = new Lease { Token = token, Ship = ship.m_uid, Name = ShipNames.Name(ship), Deadline = Time.unscaledTime + 45f };
            SendReply(sender, token, ship == null ? Reply.NoShip : Reply.Found, ship);
        }

        /// <summary>
        /// Answers only the peer whose lease token matches. arrival carries the client's Validating
        /// flag: true yields Confirmed and false yields Moving, and both include the ship's current
        /// position and rotation.
        /// </summary>
        private static void ReceiveRefresh(long sender, int token, bool arrival)
        {
            if (!ZNet.instance.IsServer() || !Leases.TryGetValue(sender, out Lease lease) || lease.Token != token) return;
            ZDO ship = ZDOMan.instance.GetZDO(lease.Ship);
            // A ship that lost its mark or changed its name ends the lease and tells the client
            // Gone.
            if (!ShipNames.HasMark(ship) || ShipNames.Name(ship) != lease.Name) { Leases.Remove(sender); SendReply(sender, token, Reply.Gone, null); return; }
            SendReply(sender, token, arrival ? Reply.Confirmed : Reply.Moving, ship);
        }

        private static void SendReply(long peer, int token, Reply reply, ZDO ship)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, token, (int)reply, ship != null ? ship.m_uid : ZDOID.None, ShipNames.Name(ship), ship?.GetPosition() ?? Vector3.zero, ship?.GetRotation() ?? Quaternion.identity);
        }

        /// <summary>
        /// Replies from anyone other than the server are ignored. A token equal to the pending
        /// probe's resolves that probe; any other token is treated as a refresh answer for the
        /// active trip.
        /// </summary>
        private static void ReceiveReply(long sender, int token, int result, ZDOID id, string name, Vector3 position, Quaternion rotation)
        {
            if (!Plugin.FromServer(sender)) return;
            Reply reply = (Reply)result;
            if (probe != null && probe.Token == token)
            {
                Probe origin = TakeProbe();
                // The player must still be the local player, alive, not teleporting and within 4
                // units (half the server radius) of the portal; otherwise the probe is dropped
                // with no teleport at all.
                if (!StillAtPortal(origin)) return;
                ZDO portal = origin.Portal.GetComponent<ZNetView>().GetZDO();
                // The client rechecks eligibility and that the portal's trimmed tag equals the
                // returned name ignoring case. Any mismatch, or a reply other than Found, replays
                // the normal portal.
                if (reply != Reply.Found || !Eligible(portal) || !string.Equals(portal.GetString(ZDOVars.s_tag).Trim(), name, StringComparison.OrdinalIgnoreCase)) Replay(origin);
                else Depart(origin, id, name, position, rotation);
                return;
            }
            // Once a trip has a Failure, later replies are ignored so the failure message is not
            // overwritten.
            if (trip == null || trip.Token != token || trip.Failure != null) return;
            if (reply == Reply.Gone) trip.Failure = ShipUnavailable();
            else
            {
                trip.Position = position;
                trip.Rotation = rotation;
                // Confirmed lets Land place the player on the deck; clearing Validating lets a
                // later check start a new validation.
                if (reply == Reply.Confirmed) { trip.Confirmed = true; trip.Validating = false; }
            }
        }

        private static Probe TakeProbe()
        {
            Probe origin = probe;
            probe = null;
            return origin;
        }

        private static bool Near(Vector3 player, Vector3 portal) => (player - portal).sqrMagnitude <= PortalRadius * PortalRadius;

        private static bool StillAtPortal(Probe origin)
        {
            return origin.Player && origin.Player == Player.m_localPlayer && origin.Portal && !origin.Player.IsDead() && !origin.Player.IsTeleporting()
                && (origin.Player.transform.position - origin.Portal.transform.position).sqrMagnitude <= PortalRadius * PortalRadius / 4f;
        }

        /// <summary>
        /// The flag makes AtPortal return true so the original portal logic runs, and the finally
        /// clears it even if Teleport throws.
        /// </summary>
        private static void Replay(Probe origin)
        {
            if (!StillAtPortal(origin)) return;
            replaying = true;
            try { origin.Portal.Teleport(origin.Player); }
            finally { replaying = false; }
        }

        /// <summary>
        /// Applies the world-key and inventory checks with the game's localization keys before
        /// teleporting. The target is 5 units above the ship, facing its heading.
        /// </summary>
        private static void Depart(Probe origin, ZDOID id, string name, Vector3 position, Quaternion rotation)
        {
            Player player = origin.Player;
            TeleportWorld portal = origin.Portal;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            if (zone.GetGlobalKey(GlobalKeys.NoBossPortals) && (RandEventSystem.instance.GetBossEvent() != null || zone.GetGlobalKey(GlobalKeys.TemporalPortals, out float lifetime) && lifetime > 0f))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return;
            }
            if (!player.IsTeleportable(portal.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            position += Vector3.up * 5f;
            Quaternion facing = Yaw(rotation);
            // When the ore rules are bound, the teleport call is passed to Through as a callback,
            // and its result decides whether a trip begins.
            bool started = throughOrePortal == null ? player.TeleportTo(position, facing, true) : throughOrePortal(portal, () => player.TeleportTo(position, facing, true));
            if (!started) return;
            // Position stores the ship's own position rather than the raised target, matching what
            // refresh replies supply. The trip gets 35 seconds, and its first refresh goes out one
            // second later.
            trip = new Trip
            {
                Player = player, Token = origin.Token, Ship = id, Name = name, Position = position - Vector3.up * 5f, Rotation = rotation,
                Deadline = Time.unscaledTime + 35f, NextCheck = Time.unscaledTime + 1f
            };
        }

        /// <summary>
        /// Keeps only the heading, so a tilting ship does not tilt the player: Euler(10, 90, 5)
        /// becomes Euler(0, 90, 0).
        /// </summary>
        private static Quaternion Yaw(Quaternion rotation) => Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);

        private static string ShipUnavailable()
        {
            return Plugin.Text("Корабель більше недоступний: його знищено, перейменовано або знято мітку.",
                "Корабль больше недоступен: его уничтожили, переименовали или сняли метку.",
                "The ship is no longer available: it was destroyed, renamed, or lost its mark.");
        }

        private static void Refresh(Trip active)
        {
            long server = Plugin.ServerPeer();
            // With no server peer nothing is sent, and the trip can only end by confirmation or
            // deadline.
            if (server != 0) ZRoutedRpc.instance.InvokeRoutedRPC(server, RefreshRpc, active.Token, active.Validating);
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class AtPortal
        {
            /// <summary>
            /// Very low priority runs this after other prefixes, so __runOriginal shows whether one
            /// of them already cancelled the teleport; if so, this prefix steps aside.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)]
            private static bool Prefix(TeleportWorld __instance, Player player, bool __runOriginal, ZNetView ___m_nview)
            {
                if (!__runOriginal || replaying || player != Player.m_localPlayer || !Eligible(___m_nview.GetZDO())) return true;
                // Returning false while already teleporting, or while a probe for this portal is
                // pending, keeps the vanilla teleport from firing during the wait.
                if (player.IsTeleporting() || probe != null && probe.Portal == __instance) return false;
                long server = Plugin.ServerPeer();
                if (server == 0) return true;
                // Each probe takes a fresh token and has 3 seconds before TickProbe replays the
                // vanilla teleport.
                probe = new Probe { Player = player, Portal = __instance, Token = ++sequence, Deadline = Time.unscaledTime + 3f };
                ZRoutedRpc.instance.InvokeRoutedRPC(server, ProbeRpc, probe.Token, ___m_nview.GetZDO().m_uid);
                return false;
            }
        }

        private sealed class Probe { internal Player Player; internal TeleportWorld Portal; internal int Token; internal float Deadline; }
        private sealed class Lease { internal int Token; internal ZDOID Ship; internal string Name; internal float Deadline; }
        private sealed class Trip
        {
            internal Player Player;
            internal int Token;
            internal ZDOID Ship;
            internal string Name;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Deadline;
            internal float NextCheck;
            internal bool Validating;
            internal bool Confirmed;
            internal string Failure;
            internal bool Finishing;
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class Land
        {
            /// <summary>
            /// Runs every UpdateTeleport frame for the trip's player. It retargets toward the live
            /// ship, and once the timer is about to pass 8 seconds it holds it there until the
            /// server confirms and a safe deck point exists.
            /// </summary>
            private static void Prefix(Player __instance, float dt, ref float ___m_teleportTimer, ref Vector3 ___m_teleportTargetPos, ref Quaternion ___m_teleportTargetRot,
                Vector3 ___m_teleportFromPos, Quaternion ___m_teleportFromRot)
            {
                Trip active = trip;
                if (active == null || active.Player != __instance) return;
                if (!__instance.IsTeleporting()) { trip = null; return; }
                float now = Time.unscaledTime;
                if (active.Failure == null && now > active.Deadline) active.Failure = Plugin.Text("Не вдалося знайти безпечне місце на палубі.", "Не удалось найти безопасное место на палубе.", "Could not find a safe place on the deck.");
                // On failure, the target returns to where the teleport began, and Finishing makes
                // Floor accept that height, so the player comes back to the portal side.
                if (active.Failure != null)
                {
                    ___m_teleportTargetPos = ___m_teleportFromPos;
                    ___m_teleportTargetRot = ___m_teleportFromRot;
                    active.Finishing = true;
                    return;
                }
                active.Finishing = false;
                // live requires the ship to be loaded and its ZDO to still carry the mark and the
                // recorded name; otherwise the last server-reported position is used.
                GameObject ship = ZNetScene.instance.FindInstance(active.Ship);
                ZDO current = ship ? ship.GetComponent<ZNetView>().GetZDO() : null;
                bool live = ShipNames.HasMark(current) && ShipNames.Name(current) == active.Name;
                ___m_teleportTargetPos = (live ? ship.transform.position : active.Position) + Vector3.up * 5f;
                ___m_teleportTargetRot = Yaw(live ? ship.transform.rotation : active.Rotation);
                bool timeout = ___m_teleportTimer + dt > 8f;
                // Placement needs a Deck point on the loaded ship in a ready area. When any of
                // these is missing, Confirmed is reset so an old confirmation cannot be reused.
                if (timeout && live && Deck.TryFind(ship.GetComponent<Ship>(), out Vector3 safe) && ZNetScene.instance.IsAreaReady(safe))
                {
                    if (active.Confirmed) { ___m_teleportTargetPos = safe; active.Finishing = true; return; }
                    // Starting validation sets Validating, so the refresh asks for Confirmed.
                    // NextCheck moves a second ahead so the line below does not send a second
                    // refresh in the same frame.
                    if (!active.Validating) { active.Validating = true; active.NextCheck = now + 1f; Refresh(active); }
                }
                else active.Confirmed = false;
                if (now >= active.NextCheck) { active.NextCheck = now + 1f; Refresh(active); }
                // Keeps timer plus this frame's dt at 7.999, so the teleport keeps waiting; with
                // dt 0.02 the timer becomes 7.979.
                if (timeout) ___m_teleportTimer = 7.999f - dt;
            }

            /// <summary>
            /// Replaces the first call to ZoneSystem.FindFloor with Floor. Loading argument 0 just
            /// before the call adds the Player as Floor's last argument, and ThrowIfInvalid fails
            /// patching if no such call exists.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo original = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.FindFloor));
                MethodInfo floor = AccessTools.DeclaredMethod(typeof(Land), nameof(Floor));
                return new CodeMatcher(instructions)
                    .MatchStartForward(new CodeMatch(i => i.Calls(original))).ThrowIfInvalid("Player.UpdateTeleport no longer checks FindFloor")
                    .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0)).SetInstruction(new CodeInstruction(OpCodes.Call, floor)).InstructionEnumeration();
            }

            private static bool Floor(ZoneSystem zone, Vector3 position, out float height, Player player)
            {
                // For a finishing trip, the target's own y counts as the floor, so the player
                // keeps deck or origin height instead of snapping to terrain below.
                if (trip?.Player == player && trip.Finishing) { height = position.y; return true; }
                return zone.FindFloor(position, out height);
            }

            /// <summary>
            /// When the teleport has ended, shows the failure message or counts the trip as a
            /// portal use, then clears the trip.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (trip?.Player != __instance || __instance.IsTeleporting()) return;
                if (trip.Failure != null) __instance.Message(MessageHud.MessageType.Center, trip.Failure);
                else if (trip.Finishing) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
                trip = null;
            }
        }
    }

    internal static class ShipDirectory
    {
        private const string SubscribeRpc = "GRShipBeacon.SubscribeNames";
        private const string SnapshotRpc = "GRShipBeacon.Names";
        private static readonly HashSet<long> Subscribers = new HashSet<long>();
        /// <summary>
        /// names and scan act as double buffers: ScanWorld fills scan and swaps the two when the
        /// set changes. Keys ignore case, so names differing only in case collapse into one entry.
        /// </summary>
        private static Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> scan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static float nextScan;
        internal static int Revision { get; private set; }

        internal static void Register(ZRoutedRpc rpc)
        {
            names.Clear();
            scan.Clear();
            Subscribers.Clear();
            nextScan = 0;
            Revision++;
            rpc.Register(SubscribeRpc, Subscribe);
            rpc.Register<ZPackage>(SnapshotRpc, ReceiveSnapshot);
            // Each new peer triggers RequestNames; only non-server instances subscribe, sending to
            // that peer id.
            rpc.m_onNewPeer += RequestNames;
        }

        /// <summary>
        /// Returns the stored spelling of a tag, ignoring case and surrounding spaces, or null when
        /// the tag is unknown.
        /// </summary>
        internal static string Match(string tag)
        {
            return names.Count != 0 && names.TryGetValue(tag.Trim(), out string result) ? result : null;
        }

        private static void RequestNames(long server)
        {
            if (!ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(server, SubscribeRpc);
        }

        /// <summary>
        /// Duplicate subscriptions and unknown peers are ignored. The first subscriber triggers a
        /// scan, since Tick skips scanning with no subscribers and no local player, and every
        /// newcomer receives a full snapshot.
        /// </summary>
        private static void Subscribe(long sender)
        {
            if (!ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null || !Subscribers.Add(sender)) return;
            if (Subscribers.Count == 1) ScanWorld();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SnapshotRpc, MakeSnapshot());
        }

        internal static void Tick()
        {
            if (!ZNet.instance.IsServer() || (Subscribers.Count == 0 && !Player.m_localPlayer) || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 2f;
            Subscribers.RemoveWhere(IsDisconnected);
            // A snapshot goes out only when ScanWorld reports a change and at least one connected
            // subscriber remains.
            if ((Subscribers.Count == 0 && !Player.m_localPlayer) || !ScanWorld() || Subscribers.Count == 0) return;
            ZPackage snapshot = MakeSnapshot();
            foreach (long peer in Subscribers) ZRoutedRpc.instance.InvokeRoutedRPC(peer, SnapshotRpc, snapshot);
        }

        private static bool IsDisconnected(long peer) => ZNet.instance.GetPeer(peer) == null;

        /// <summary>
        /// Ships without the mark or with an empty name are skipped.
        /// </summary>
        private static bool ScanWorld()
        {
            bool changed = false;
            scan.Clear();
            foreach (ZDOID id in ShipNames.NamedShips())
            {
                ZDO ship = ZDOMan.instance.GetZDO(id);
                if (!ShipNames.HasMark(ship)) continue;
                string name = ShipNames.Name(ship);
                if (name.Length == 0) continue;
                scan[name] = name;
                changed |= !names.TryGetValue(name, out string old) || old != name;
            }
            // changed flags any name that is new or stored with different case. If nothing was
            // flagged and the counts match, the sets are equal, so no swap happens and false is
            // returned.
            if (!changed && scan.Count == names.Count) return false;
            var previous = names;
            names = scan;
            scan = previous;
            Revision++;
            return true;
        }

        /// <summary>
        /// Format is an int count followed by that many strings, read back in the same order by
        /// ReceiveSnapshot.
        /// </summary>
        private static ZPackage MakeSnapshot()
        {
            ZPackage snapshot = new ZPackage();
            snapshot.Write(names.Count);
            foreach (string name in names.Values) snapshot.Write(name);
            return snapshot;
        }

        private static void ReceiveSnapshot(long sender, ZPackage snapshot)
        {
            if (ZNet.instance.IsServer() || !Plugin.FromServer(sender)) return;
            // Only non-server instances accept snapshots, and only from the server; the list is
            // replaced whole, not merged.
            names.Clear();
            for (int count = snapshot.ReadInt(), i = 0; i < count; i++)
            {
                string name = snapshot.ReadString();
                names[name] = name;
            }
            Revision++;
        }
    }
}
