// Stand-in for Unity's particles, renderers, materials and lights: they keep the colours and
// settings that are set on them; nothing is drawn or simulated.
using System.Collections.Generic;

namespace UnityEngine;

public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

public enum ParticleSystemSimulationSpace { Local, World, Custom }

public enum GradientMode { Blend, Fixed }

public enum ColorSpace { Uninitialized = -1, Gamma, Linear }

public record struct GradientColorKey(Color color, float time);

public record struct GradientAlphaKey(float alpha, float time);

public sealed class Gradient
{
    /// <summary>
    /// A new gradient has no keys here; in Unity it starts with two white, opaque keys at times 0
    /// and 1.
    /// </summary>
    private GradientColorKey[] colors = { };
    private GradientAlphaKey[] alphas = { };

    public GradientMode mode { get; set; }

    public ColorSpace colorSpace { get; set; }

    // Both return copies, as in Unity.
    public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();

    public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        colors = (GradientColorKey[])colorKeys.Clone();
        alphas = (GradientAlphaKey[])alphaKeys.Clone();
    }
}

public sealed class ParticleSystem : Component
{
    private MinMaxGradient startColor = new(new Color(1f, 1f, 1f));
    private (bool enabled, MinMaxGradient color) lifetime, speed;
    private (bool enabled, ParticleSystemSimulationSpace space, MinMaxCurve x, MinMaxCurve y, MinMaxCurve z) force;

    // The modules are views of the system: setting a property on a copy changes the system.
    public MainModule main => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public ColorBySpeedModule colorBySpeed => new(this);
    public ForceOverLifetimeModule forceOverLifetime => new(this);

    // Nothing is emitted, so there is nothing to clear.
    public void Clear(bool withChildren = true)
    {
    }

    public readonly struct MainModule(ParticleSystem system)
    {
        public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
    }

    public readonly struct ColorOverLifetimeModule(ParticleSystem system)
    {
        public bool enabled { get => system.lifetime.enabled; set => system.lifetime.enabled = value; }
        public MinMaxGradient color { get => system.lifetime.color; set => system.lifetime.color = value; }
    }

    public readonly struct ColorBySpeedModule(ParticleSystem system)
    {
        public bool enabled { get => system.speed.enabled; set => system.speed.enabled = value; }
        public MinMaxGradient color { get => system.speed.color; set => system.speed.color = value; }
    }

    public readonly struct ForceOverLifetimeModule(ParticleSystem system)
    {
        public bool enabled { get => system.force.enabled; set => system.force.enabled = value; }
        public ParticleSystemSimulationSpace space { get => system.force.space; set => system.force.space = value; }
        public MinMaxCurve x { get => system.force.x; set => system.force.x = value; }
        public MinMaxCurve y { get => system.force.y; set => system.force.y = value; }
        public MinMaxCurve z { get => system.force.z; set => system.force.z = value; }
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient, gradientMin, gradientMax;

        public MinMaxGradient(Color color) : this() => this.color = color;

        public MinMaxGradient(Color min, Color max) : this() => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.TwoColors, min, max);

        public MinMaxGradient(Gradient gradient) : this() => (mode, this.gradient) = (ParticleSystemGradientMode.Gradient, gradient);

        public MinMaxGradient(Gradient min, Gradient max) : this() => (mode, gradientMin, gradientMax) = (ParticleSystemGradientMode.TwoGradients, min, max);
    }

    public record struct MinMaxCurve(float constant)
    {
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }
}

public class Renderer : Component
{
    private readonly MaterialPropertyBlock whole = new();
    private readonly Dictionary<int, MaterialPropertyBlock> slots = new();

    public Material[] sharedMaterials { get; set; } = { };

    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(whole);

    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(slots.GetValueOrDefault(materialIndex));

    public void SetPropertyBlock(MaterialPropertyBlock properties) => whole.CopyFrom(properties);

    // Null clears the slot's block.
    public void SetPropertyBlock(MaterialPropertyBlock? properties, int materialIndex)
    {
        if (properties == null) slots.Remove(materialIndex);
        else slots[materialIndex] = new MaterialPropertyBlock().CopyFrom(properties);
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
}

public sealed class Material : Object
{
    private readonly Dictionary<int, Color> colors = new();

    public bool HasColor(int nameID) => colors.ContainsKey(nameID);

    public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);

    public void SetColor(int nameID, Color value) => colors[nameID] = value;
}

public sealed class MaterialPropertyBlock
{
    private readonly Dictionary<int, Color> colors = new();

    public bool isEmpty => colors.Count == 0;

    public bool HasColor(int nameID) => colors.ContainsKey(nameID);

    public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);

    public void SetColor(int nameID, Color value) => colors[nameID] = value;

    internal MaterialPropertyBlock CopyFrom(MaterialPropertyBlock? other)
    {
        colors.Clear();
        if (other != null) foreach (KeyValuePair<int, Color> item in other.colors) colors[item.Key] = item.Value;
        return this;
    }
}

public sealed class Shader
{
    private static readonly Dictionary<string, int> Ids = new();

    /// <summary>
    /// IDs here run 1, 2, 3 and on, in order of first request, while Unity assigns its own values.
    /// </summary>
    public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
}

public sealed class Light : Behaviour
{
    public Color color { get; set; } = new(1f, 1f, 1f);
}
