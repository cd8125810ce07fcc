/*
 * Makes an unpaired portal look and read as connected when its tag names a known ship. Attach adds
 * a disabled PortalLook to each portal that PortalTravel treats as vanilla, except on a dedicated
 * server. Transpilers in UpdatePortal and GetHoverText run bridges just after the game's
 * HaveTarget call. When no real pair exists, Match looks the tag up in ShipDirectory, and a hit
 * makes the portal report a target. A hit also swaps in PortalPalette colours with a pulsing
 * emission and adds the ship name to the hover text. When the match is lost, Restore puts every
 * saved colour back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace WeldeTo;

internal sealed class PortalLook : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<TeleportWorld, bool> HadTarget =
        AccessTools.FieldRefAccess<TeleportWorld, bool>("m_hadTarget");

    private TeleportWorld portal = null!;
    private ZNetView view = null!;
    private string? cachedTag;
    private int revision = -1;
    private string? match;
    /// <summary>
    /// Ship name currently shown, or null while the portal looks as the game drew it. Non-null
    /// means colours have been changed and must be restored.
    /// </summary>
    private string? destination;
    /// <summary>
    /// Filled by the hover check on its own, so the hover text is independent of the visual state
    /// held in destination.
    /// </summary>
    private string? hoverDestination;
    private Color originalEmission;
    private float connectedAt;
    private PortalPalette? idle;
    private PortalPalette? flash;

    private string? Match()
    {
        ZDO? zdo = view.GetZDO();
        // A portal with a real connection never matches a ship, so a true pair always takes
        // precedence.
        if (zdo == null || !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) return null;
        string tag = zdo.GetString(ZDOVars.s_tag, "");
        // The cached result is reused while both the tag and ShipDirectory.Revision stay the same.
        if (tag != cachedTag || revision != ShipDirectory.Revision)
        {
            cachedTag = tag;
            revision = ShipDirectory.Revision;
            match = ShipDirectory.Match(tag);
        }
        return match;
    }

    private bool Apply(string? name)
    {
        // Returns true only when the shown destination changes. Because Restore runs first,
        // switching straight from one ship to another re-reads the untinted emission colour, not
        // the tinted one.
        if (destination == name) return false;
        Restore();
        destination = name;
        if (name != null)
        {
            originalEmission = portal.m_colorTargetfound;
            connectedAt = Time.time;
            if (portal.m_target_found)
            {
                idle = new PortalPalette();
                idle.Add(portal.m_target_found.gameObject, -portal.transform.forward);
            }
            // While enabled, Update runs every frame for the pulse; calling it once here sets the
            // colour on this frame already.
            enabled = true;
            Update();
        }
        return true;
    }

    private void Update()
    {
        // One pulse lasts 3.2 seconds. At 1.6 s the phase is 0.5, giving a blend of 0.775 from
        // Edge toward Core, and the blend then ramps to 1 before dropping back to 0.55.
        float phase = Mathf.Repeat((Time.time - connectedAt) / 3.2f, 1f);
        Color color = Color.Lerp(PortalPalette.Edge, PortalPalette.Core, 0.55f + 0.45f * phase);
        portal.m_colorTargetfound = PortalPalette.Tint(color, originalEmission);
    }

    private void Restore()
    {
        if (destination == null) return;
        if (portal) portal.m_colorTargetfound = originalEmission;
        idle?.Restore();
        flash?.Restore();
        idle = null;
        flash = null;
        destination = null;
        enabled = false;
    }

    private void OnDestroy()
    {
        Restore();
    }

    private static CodeMatcher InjectAfter(CodeMatcher matcher, MethodInfo call, MethodInfo bridge)
    {
        // Moves to the next call of the given method and inserts ldarg.0 plus a call to the bridge
        // right after it. The call's result stays on the stack, so the bridge receives (result,
        // portal) and its return value replaces the result. It throws when the call is absent.
        return matcher.MatchStartForward(new CodeMatch(instruction => instruction.Calls(call)))
            .ThrowIfInvalid("TeleportWorld is no longer calling " + call.Name)
            .Advance(1)
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, bridge));
    }

    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    private static class Attach
    {
        private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview)
        {
            // The component starts disabled because Update only needs to run while a ship
            // destination is shown.
            if (!ZNet.instance || ZNet.instance.IsDedicated() || !PortalTravel.IsVanillaPortal(___m_nview.GetZDO())) return;
            PortalLook look = __instance.gameObject.AddComponent<PortalLook>();
            look.portal = __instance;
            look.view = ___m_nview;
            look.enabled = false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    private static class VisualUpdate
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);
            // The matcher only moves forward, so HaveTarget, EffectList.Create and TargetFound
            // must occur in this order in UpdatePortal.
            InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(TeleportWorld), "HaveTarget"), "Connected");
            InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(EffectList), "Create"), "TintFlash");
            InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(TeleportWorld), "TargetFound"), "Found");
            return matcher.InstructionEnumeration();
        }

        private static void InsertAfter(CodeMatcher matcher, MethodInfo call, string bridge)
        {
            InjectAfter(matcher, call, AccessTools.DeclaredMethod(typeof(VisualUpdate), bridge));
        }

        private static bool Connected(bool vanilla, TeleportWorld portal)
        {
            // A ship is looked up only when the game found no pair. Whenever the shown destination
            // changes, the private m_hadTarget flag is cleared.
            if (!portal.TryGetComponent(out PortalLook look)) return vanilla;
            string? name = vanilla ? null : look.Match();
            if (look.Apply(name)) HadTarget(portal) = false;
            return vanilla || name != null;
        }

        private static bool Found(bool vanilla, TeleportWorld portal)
        {
            // Reports a found target while a ship destination is shown, although no real pair
            // exists.
            return vanilla || portal.TryGetComponent(out PortalLook look) && look.destination != null;
        }

        private static GameObject[] TintFlash(GameObject[] effects, TeleportWorld portal)
        {
            // Effects created while a ship destination is shown get the palette too, without
            // inward drift, and Restore undoes them later.
            if (effects.Length != 0 && portal.TryGetComponent(out PortalLook look) && look.destination != null)
            {
                look.flash = new PortalPalette();
                foreach (GameObject effect in effects) look.flash.Add(effect, Vector3.zero);
            }
            return effects;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    private static class Hover
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return InjectAfter(new CodeMatcher(instructions),
                AccessTools.DeclaredMethod(typeof(TeleportWorld), "HaveTarget"),
                AccessTools.DeclaredMethod(typeof(Hover), "Connected")).InstructionEnumeration();
        }

        private static bool Connected(bool vanilla, TeleportWorld portal)
        {
            if (!portal.TryGetComponent(out PortalLook look)) return vanilla;
            // Recomputed on every hover, so the appended text follows the current tag and
            // directory.
            look.hoverDestination = vanilla ? null : look.Match();
            return vanilla || look.hoverDestination != null;
        }

        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (__instance.TryGetComponent(out PortalLook look) && look.hoverDestination != null)
            {
                string format = Plugin.Text("→ Корабель «{0}» (лише в один бік)", "→ Корабль «{0}» (только в одну сторону)",
                    "→ Ship ‘{0}’ (one-way only)");
                // Rich-text tags are stripped from the ship name before it is placed into the
                // translated line.
                __result = __result + "\n" + string.Format(format, look.hoverDestination.RemoveRichTextTags());
            }
        }
    }
}
