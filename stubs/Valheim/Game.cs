// Stand-in for the game's world, player, portal, ship and text classes that the plug-in and its
// host call: plain game rules, no art.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public enum PlayerStatType { PortalsUsed }

public enum GlobalKeys { NoPortals, NoBossPortals, TemporalPortals }

public enum LiquidType { Water, Tar, All }

public sealed class Game : MonoBehaviour
{
    public static Game instance = null!;
    public List<GameObject> m_portalPrefabs = new();
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();

    private void Awake() => instance = this;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] = m_playerStats.GetValueOrDefault(stat) + amount;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance = null!;
    public float m_waterLevel = 30f;
    private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
    private readonly RaycastHit[] m_hits = new RaycastHit[32];
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new();

    private void Awake() => instance = this;

    public void SetGlobalKey(GlobalKeys key, float value = 0f) => m_globalKeys[key] = value;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);

    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);

    // The highest solid surface under the point.
    public bool FindFloor(Vector3 p, out float height)
    {
        int count = Physics.RaycastNonAlloc(p + Vector3.up * 1000f, Vector3.down, m_hits, 2000f, Solid, QueryTriggerInteraction.Ignore);
        height = count == 0 ? p.y : m_hits.Take(count).Max(hit => hit.point.y);
        return count != 0;
    }
}

public sealed class RandEventSystem
{
    public static readonly RandEventSystem instance = new();
    public string? m_bossEvent;

    public string? GetBossEvent() => m_bossEvent;
}

public sealed class Floating : MonoBehaviour
{
    // A calm sea.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance.m_waterLevel;
}

public sealed class Localization
{
    private static Localization? s_instance;
    private string m_language = "English";
    private Dictionary<string, string> m_translations = new();

    public static Localization instance => s_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    // The stand-in ships no texts of its own: a language starts empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations = new Dictionary<string, string>();
        return true;
    }

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.GetValueOrDefault(m.Groups[1].Value, m.Value));
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly MessageHud instance = new();
    public readonly List<string> m_shown = new();

    /// <summary>
    /// Messages are only recorded in m_shown and written to the console; in the game they appear on
    /// the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(text);
        Console.WriteLine($"[{type}] {text}");
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public sealed class TextInput
{
    public static readonly TextInput instance = new();
    private TextReceiver? m_queuedSign;
    private int m_limit;

    public void RequestText(TextReceiver sender, string topic, int charLimit) => (m_queuedSign, m_limit) = (sender, charLimit);

    /// <summary>
    /// The host types the text into the open request.
    /// </summary>
    public void Type(string text)
    {
        TextReceiver? sender = m_queuedSign;
        m_queuedSign = null;
        sender?.SetText(text.Length > m_limit ? text.Substring(0, m_limit) : text);
    }
}

public class Humanoid : MonoBehaviour
{
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer = null!;
    public float m_health = 100f;
    public int m_nonTeleportableItems;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportFromPos, m_teleportTargetPos;
    private Quaternion m_teleportFromRot, m_teleportTargetRot;

    public bool IsDead() => m_health <= 0f;

    public bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || m_nonTeleportableItems == 0;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        (m_teleporting, m_teleportTimer) = (true, 0f);
        (m_teleportFromPos, m_teleportFromRot) = (transform.position, transform.rotation);
        (m_teleportTargetPos, m_teleportTargetRot) = (pos, rot);
        return true;
    }

    private void Update() => UpdateTeleport(Time.deltaTime);

    // After 2 s the player is held at the target; past 8 s it lands on the floor found there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_teleportTimer > 8f && ZoneSystem.instance.FindFloor(m_teleportTargetPos, out float height))
        {
            transform.position = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
            m_teleporting = false;
        }
    }
}

public sealed class EffectFade : MonoBehaviour
{
    public bool m_active;

    public void SetActive(bool active) => m_active = active;
}

public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = { };

    // Art is not rebuilt: each entry makes a blank effect with one particle system.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform? baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Select(data =>
        {
            var effect = new GameObject(data.m_name);
            effect.transform.position = basePos;
            effect.transform.rotation = baseRot;
            effect.transform.parent = baseParent;
            effect.AddComponent<ParticleSystem>();
            return effect;
        }).ToArray();
    }

    public sealed class EffectData
    {
        public string m_name = "effect";
    }
}

public sealed class TeleportWorld : MonoBehaviour, TextReceiver
{
    public bool m_allowAllItems;
    public Color m_colorTargetfound = new(1f, 0.5f, 0.1f);
    public EffectFade? m_target_found;
    public EffectList m_connected = new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_name = "vfx_portal_connected" } } };
    private ZNetView m_nview = null!;
    private bool m_hadTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdatePortal();

    // Flashes when a target appears and shows the glow while it is found.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        bool target = HaveTarget();
        if (target && !m_hadTarget) m_connected.Create(transform.position, transform.rotation);
        m_hadTarget = target;
        bool found = TargetFound();
        if (m_target_found) m_target_found!.SetActive(found);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize($"$piece_portal_tag: \"{GetText()}\" [{state}]\n[$KEY_Use] $piece_portal_settag");
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    // Only a connected portal moves the player, to just in front of its target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO? target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        if (!player.IsTeleportable(m_allowAllItems)) player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
        else player.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward, target.GetRotation(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveTarget() => !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TargetFound() => ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);
}

public sealed class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider = null!;
}

public sealed class ShipControlls : MonoBehaviour
{
    public Ship m_ship = null!;
    private Humanoid? m_user;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_user ? "$piece_ship_steering" : "[$KEY_Use] $piece_use");

    // Use takes the helm.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        m_user = character;
        return true;
    }
}
