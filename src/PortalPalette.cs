/*
 * Recolours a portal's effects with two palette colours and can later put back exactly what it
 * changed. Add walks a GameObject's particle systems, renderers and lights, records their original
 * values in three lists and writes tinted ones. Restore replays those lists. Particles keep their
 * brightness but take the palette's shade. Renderer colours change only through per-slot
 * MaterialPropertyBlocks, so material assets are never written. Lights become Core scaled to their
 * old intensity. A non-zero inward direction also adds a world-space force that pulls particles
 * that way.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldeTo;

internal sealed class PortalPalette
{
    internal static readonly Color Core = new Color32(43, 212, 224, 255);
    internal static readonly Color Edge = new Color32(21, 82, 141, 255);

    /// <summary>
    /// Colour properties checked on each material; only those the material has are tinted.
    /// </summary>
    private static readonly int[] TintProperties =
    {
        Shader.PropertyToID("_Color"), Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_EmissionColor"), Shader.PropertyToID("_EmissiveColor"), Shader.PropertyToID("_ColorA"),
        Shader.PropertyToID("_ColorB")
    };

    private readonly List<ParticleStyle> particles = new List<ParticleStyle>();
    private readonly List<MaterialStyle> materials = new List<MaterialStyle>();
    private readonly List<(Light Light, Color Color)> lights = new List<(Light Light, Color Color)>();
    /// <summary>
    /// Scratch block reused across renderers and slots; it holds the values being written for the
    /// current slot.
    /// </summary>
    private MaterialPropertyBlock? work;

    internal void Add(GameObject root, Vector3 inward)
    {
        // Inactive children are included, so effects that are switched on later are recoloured as
        // well.
        foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true)) TintParticles(particle, inward);
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) TintMaterials(renderer);
        foreach (Light light in root.GetComponentsInChildren<Light>(true))
        {
            lights.Add((light, light.color));
            light.color = Tint(Core, light.color);
        }
    }

    private void TintParticles(ParticleSystem particle, Vector3 inward)
    {
        ParticleSystem.MainModule main = particle.main;
        ParticleSystem.ColorOverLifetimeModule lifetime = particle.colorOverLifetime;
        ParticleSystem.ColorBySpeedModule speed = particle.colorBySpeed;
        var style = new ParticleStyle
        {
            Particle = particle,
            Start = main.startColor,
            HasLifetime = lifetime.enabled,
            HasSpeed = speed.enabled
        };
        // The start colour takes the palette blend, while lifetime and speed gradients become
        // greys. Those modules then still scale brightness without pulling the hue away from the
        // palette.
        main.startColor = Recolor(style.Start, true);
        if (style.HasLifetime)
        {
            style.Lifetime = lifetime.color;
            lifetime.color = Recolor(style.Lifetime, false);
        }
        if (style.HasSpeed)
        {
            style.Speed = speed.color;
            speed.color = Recolor(style.Speed, false);
        }
        // Space, the three curves and the enabled flag are all saved so Restore can return the
        // force module to its exact prior state.
        if (inward != Vector3.zero)
        {
            ParticleSystem.ForceOverLifetimeModule force = particle.forceOverLifetime;
            style.HasDrift = true;
            style.HadForce = force.enabled;
            style.ForceSpace = force.space;
            style.ForceX = force.x;
            style.ForceY = force.y;
            style.ForceZ = force.z;
            force.space = ParticleSystemSimulationSpace.World;
            // A unit inward vector gives a world-space acceleration of 0.6 along it; PortalLook
            // passes the portal's backward direction.
            force.x = inward.x * 0.6f;
            force.y = inward.y * 0.6f;
            force.z = inward.z * 0.6f;
            force.enabled = true;
        }
        particles.Add(style);
    }

    private void TintMaterials(Renderer renderer)
    {
        Material[] shared = renderer.sharedMaterials;
        for (int slot = 0; slot < shared.Length; slot++)
        {
            Material material = shared[slot];
            if (!material) continue;
            bool prepared = false;
            MaterialPropertyBlock? original = null;
            foreach (int property in TintProperties)
            {
                if (!material.HasColor(property)) continue;
                if (!prepared)
                {
                    work ??= new MaterialPropertyBlock();
                    // Reads this slot's own block first. If the slot has values, a copy is kept as
                    // the original and tinting starts from them. Otherwise the renderer-wide block
                    // is read instead and original stays null, so Restore later passes null and
                    // clears the slot's block.
                    renderer.GetPropertyBlock(work, slot);
                    if (!work.isEmpty)
                    {
                        original = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(original, slot);
                    }
                    else
                    {
                        renderer.GetPropertyBlock(work);
                    }
                    prepared = true;
                }
                // A value already in the block wins over the material's, so an existing override
                // is what gets tinted. Particle renderers take Core and all other renderers take
                // Edge.
                Color current = work.HasColor(property) ? work.GetColor(property) : material.GetColor(property);
                Color palette = renderer is ParticleSystemRenderer ? Core : Edge;
                work.SetColor(property, Tint(palette, current));
            }
            if (prepared)
            {
                renderer.SetPropertyBlock(work, slot);
                // Only slots with at least one listed colour property are changed and recorded.
                materials.Add(new MaterialStyle { Renderer = renderer, Slot = slot, Original = original });
            }
        }
    }

    internal void Restore()
    {
        foreach (MaterialStyle style in materials)
        {
            // Objects destroyed since Add are skipped through Unity's null check.
            if (style.Renderer) style.Renderer.SetPropertyBlock(style.Original, style.Slot);
        }
        foreach ((Light light, Color color) in lights)
        {
            if (light) light.color = color;
        }
        foreach (ParticleStyle style in particles)
        {
            ParticleSystem particle = style.Particle;
            if (!particle) continue;
            ParticleSystem.MainModule main = particle.main;
            main.startColor = style.Start;
            if (style.HasLifetime)
            {
                ParticleSystem.ColorOverLifetimeModule lifetime = particle.colorOverLifetime;
                lifetime.color = style.Lifetime;
            }
            if (style.HasSpeed)
            {
                ParticleSystem.ColorBySpeedModule speed = particle.colorBySpeed;
                speed.color = style.Speed;
            }
            if (style.HasDrift)
            {
                ParticleSystem.ForceOverLifetimeModule force = particle.forceOverLifetime;
                force.space = style.ForceSpace;
                force.x = style.ForceX;
                force.y = style.ForceY;
                force.z = style.ForceZ;
                force.enabled = style.HadForce;
            }
            // Removes particles already emitted with tinted colours, from this system only and not
            // its children.
            particle.Clear(false);
        }
    }

    internal static Color Tint(Color palette, Color original)
    {
        // Keeps HDR intensity by scaling the palette by the brightest original channel when that
        // channel exceeds 1, and leaving it unscaled otherwise. An emission of (0, 2.4, 3) becomes
        // Core times 3, while (0.2, 0.5, 0.4) becomes plain Core; alpha is always kept.
        float scale = Mathf.Max(1f, original.maxColorComponent);
        return new Color(palette.r * scale, palette.g * scale, palette.b * scale, original.a);
    }

    private static Color Recolor(Color original, bool sea)
    {
        // The brightest channel sets the shade. With sea true, 0 gives Edge and 1 gives Core, and
        // Lerp clamps values above 1. With sea false the colour becomes a grey of that level, so
        // (0.8, 0.3, 0.1) gives grey 0.8.
        float brightness = original.maxColorComponent;
        Color color = sea ? Color.Lerp(Edge, Core, brightness) : new Color(brightness, brightness, brightness);
        color.a = original.a;
        return color;
    }

    private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient original, bool sea)
    {
        // Each mode is rebuilt as the same kind. Gradient and RandomColor both hold one gradient,
        // so the mode is copied to keep them apart. Any other mode, such as Color, takes the
        // single-colour case.
        switch (original.mode)
        {
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Recolor(original.colorMin, sea), Recolor(original.colorMax, sea));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Recolor(original.gradientMin, sea), Recolor(original.gradientMax, sea));
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                return new ParticleSystem.MinMaxGradient(Recolor(original.gradient, sea)) { mode = original.mode };
            default:
                return new ParticleSystem.MinMaxGradient(Recolor(original.color, sea));
        }
    }

    private static Gradient Recolor(Gradient original, bool sea)
    {
        // Only colour keys change; alpha keys, blend mode and colour space are carried over
        // unchanged.
        var gradient = new Gradient { mode = original.mode, colorSpace = original.colorSpace };
        GradientColorKey[] keys = original.colorKeys;
        for (int i = 0; i < keys.Length; i++) keys[i].color = Recolor(keys[i].color, sea);
        gradient.SetKeys(keys, original.alphaKeys);
        return gradient;
    }

    private struct MaterialStyle
    {
        internal Renderer Renderer;
        internal int Slot;
        /// <summary>
        /// Null when the slot had no block of its own before tinting.
        /// </summary>
        internal MaterialPropertyBlock? Original;
    }

    /// <summary>
    /// Lifetime, Speed and the force fields hold meaning only when the matching flag is set.
    /// HadForce is whether the force module was enabled before drift was added.
    /// </summary>
    private struct ParticleStyle
    {
        internal ParticleSystem Particle;
        internal ParticleSystem.MinMaxGradient Start;
        internal ParticleSystem.MinMaxGradient Lifetime;
        internal ParticleSystem.MinMaxGradient Speed;
        internal ParticleSystem.MinMaxCurve ForceX;
        internal ParticleSystem.MinMaxCurve ForceY;
        internal ParticleSystem.MinMaxCurve ForceZ;
        internal ParticleSystemSimulationSpace ForceSpace;
        internal bool HasLifetime;
        internal bool HasSpeed;
        internal bool HasDrift;
        internal bool HadForce;
    }
}
