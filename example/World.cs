using System.Linq;
using System.Reflection;
using Artisan_Mastery;
using BepInEx.Bootstrap;
using PassiveTree;
using UnityEngine;

/// <summary>
/// The host's part: loads the plug-ins and builds a world of plain boxes (the game's art is not
/// rebuilt): ground under the portal and the player, a sea at 30 and a galleon afloat.
/// </summary>
public static class World
{
    public const string Mark = "item_upgrade_ship_galleon_mark";

    public static void LoadPlugins(bool pov) =>
        Chainloader.Load(new[] { typeof(ArtisanMastery).Assembly, pov ? typeof(PathOfValheiman).Assembly : null, typeof(WeldeTo.Plugin).Assembly }.OfType<Assembly>().ToArray());

    /// <summary>
    /// A fresh world, as the server with a local player by default.
    /// </summary>
    public static void Start(bool server = true, bool dedicated = false, long session = 1L)
    {
        Engine.UnloadScene();
        (ZNet.s_server, ZNet.s_dedicated, ZNet.s_sessionID) = (server, dedicated, session);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>();
        Game.instance.m_portalPrefabs.Add(new GameObject("portal_wood"));
        var galleon = new GameObject("Galleon");
        galleon.AddComponent<Ship>();
        ZNetScene.instance.m_prefabs.Add(galleon);
        Box(null, "Ground", "terrain", new Vector3(0f, 30.5f, 0f), new Vector3(40f, 1f, 40f));
    }

    public static Player LocalPlayer(Vector3 at)
    {
        var body = new GameObject("Player");
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        return Player.m_localPlayer = body.AddComponent<Player>();
    }

    /// <summary>
    /// A wooden portal whose glow has particles, a tinted material and a light.
    /// </summary>
    public static TeleportWorld Portal(Vector3 at)
    {
        var frame = new GameObject("portal_wood");
        frame.transform.position = at;
        frame.AddComponent<ZNetView>();
        var glow = new GameObject("_target_found");
        glow.transform.parent = frame.transform;
        ParticleSystem.MainModule main = glow.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.2f));
        var material = new Material();
        material.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(2f, 1f, 0.2f));
        glow.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { material };
        glow.AddComponent<Light>().color = new Color(1f, 0.5f, 0.1f);
        TeleportWorld portal = frame.AddComponent<TeleportWorld>();
        portal.m_target_found = glow.AddComponent<EffectFade>();
        return portal;
    }

    /// <summary>
    /// A galleon 10 long and 4 wide: a trigger float collider, a deck at 1.1 above the keel, a mast
    /// in the middle, a rudder and a rigidbody.
    /// </summary>
    public static Ship Galleon(Vector3 at)
    {
        var hull = new GameObject("Galleon");
        hull.transform.position = at;
        hull.AddComponent<ZNetView>();
        hull.AddComponent<Rigidbody>();
        Ship ship = hull.AddComponent<Ship>();
        ship.m_floatCollider = Box(hull.transform, "FloatCollider", "vehicle", Vector3.zero, new Vector3(4f, 1f, 10f));
        ship.m_floatCollider.isTrigger = true;
        Box(hull.transform, "Deck", "vehicle", new Vector3(0f, 1f, 0f), new Vector3(4f, 0.2f, 10f));
        Box(hull.transform, "Mast", "piece", new Vector3(0f, 5f, 0f), new Vector3(0.4f, 8f, 0.4f));
        var rudder = new GameObject("Rudder");
        rudder.transform.parent = hull.transform;
        rudder.AddComponent<ShipControlls>().m_ship = ship;
        return ship;
    }

    public static BoxCollider Box(Transform? parent, string name, string layer, Vector3 at, Vector3 size)
    {
        var part = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        part.transform.parent = parent;
        part.transform.localPosition = at;
        part.transform.localRotation = Quaternion.identity;
        BoxCollider box = part.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    public static ShipControlls Rudder(Ship ship) => ship.gameObject.GetComponentsInChildren<ShipControlls>()[0];

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f) Engine.RunFrame(0.02f);
    }

    /// <summary>
    /// The player walks up to the portal and steps in.
    /// </summary>
    public static void StepIn(Player player, TeleportWorld portal)
    {
        player.transform.position = portal.transform.position + Vector3.forward;
        Run(0.1f);
        portal.Teleport(player);
    }

    /// <summary>
    /// Runs frames until the teleport ends, for a minute at the most.
    /// </summary>
    public static void Travel(Player player)
    {
        for (int frame = 0; frame < 3000 && player.IsTeleporting(); frame++) Engine.RunFrame(0.02f);
    }

    public static bool OnDeck(Player player, Ship ship)
    {
        var hits = new RaycastHit[8];
        int count = Physics.RaycastNonAlloc(player.transform.position + Vector3.up * 0.5f, Vector3.down, hits, 1f, -1, QueryTriggerInteraction.Ignore);
        return hits.Take(count).Any(hit => hit.collider.attachedRigidbody == ship.GetComponent<Rigidbody>());
    }
}
