/*
 * Creates the interface's procedural art and darkens registered night layers with the time of day.
 * Create bakes white sprites whose alpha comes from per-pixel functions (soft glow, haze, rounded
 * and framed boxes, diamond, ring, corner ornament, vignette) plus a tileable grain texture, doing
 * nothing if they already exist. Every texture and sprite goes into Owned so Dispose can destroy
 * them. Night registers full-panel overlay images, and TickNight, run by a postfix on
 * InventoryGui.UpdateCrafting, eases their alpha toward a darkness value computed from the day
 * fraction.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Rewards;

/// <summary>Procedural textures for the interface.</summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateCrafting")]
internal static class RewardsArtTick
{
    /// <summary>
    /// Runs after every InventoryGui.UpdateCrafting call.
    /// </summary>
    private static void Postfix() => RewardsArt.TickNight();
}

internal static class RewardsArt
{
    internal static readonly Color Gold = new(0.98039216f, 0.7411765f, 0.36078432f);
    /// <summary>
    /// Each channel is scaled separately, so the dim gold also shifts slightly in hue.
    /// </summary>
    internal static readonly Color GoldDim = new(Gold.r * 0.63f, Gold.g * 0.61f, Gold.b * 0.66f);
    internal static readonly Color Parchment = new(0.96f, 0.90f, 0.78f);
    internal static readonly Color Grey = new(0.70f, 0.64f, 0.55f);
    internal static readonly Color Warning = new(0.98f, 0.42f, 0.33f);
    internal static readonly Color Locked = new(0.32f, 0.29f, 0.26f);

    internal static Sprite Glow;
    internal static Sprite Haze;
    internal static Sprite Rounded;
    internal static Sprite Diamond;
    internal static Sprite Fade;
    internal static Sprite Sheen;
    internal static Sprite ThinRing;
    internal static Sprite Vignette;
    internal static Texture2D Grain;
    internal static Sprite Panel;
    internal static Sprite Frame;
    internal static Sprite FrameInner;
    internal static Sprite InnerShadow;
    internal static Sprite Corner;
    internal static readonly Color Iron = new(0.27f, 0.25f, 0.23f);
    internal static readonly Color Plate = new(0.06f, 0.05f, 0.042f, 0.95f);

    private static readonly System.Collections.Generic.List<Object> Owned = new();
    private static readonly System.Collections.Generic.List<Image> NightLayers = new();
    /// <summary>
    /// -1 means no darkness has been applied yet. Night clamps it to 0, and the first TickNight
    /// always sees a change of at least 0.01 and applies.
    /// </summary>
    private static float _applied = -1f;

    /// <summary>
    /// Produces "#RRGGBB" with no alpha.
    /// </summary>
    internal static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

    /// <summary>A full-panel layer that darkens toward nightfall.</summary>
    internal static Image Night(Transform parent, float roundness = 1f)
    {
        // A new layer takes the current darkness at once (at most 0.45 alpha), so it matches the
        // existing layers before the next tick.
        var layer = RewardsKit.Fill(parent, "Night", Rounded, new Color(0f, 0f, 0f, Mathf.Max(0f, _applied) * 0.45f));
        layer.pixelsPerUnitMultiplier = roundness;
        NightLayers.Add(layer);
        return layer;
    }

    internal static void TickNight()
    {
        float night = 0f;
        if (EnvMan.instance)
        {
            float fraction = EnvMan.instance.GetDayFraction();
            // Example: fraction 0.5 gives sin = 1, (1.3)/0.6 clamps to 1, so night 0. Fraction
            // 0.25 gives sin = 0, 0.3/0.6 = 0.5, so night 0.5. Fraction 0 gives sin = -1, which
            // clamps to 0, so night 1.
            night = 1f - Mathf.Clamp01((Mathf.Sin((fraction - 0.25f) * 2f * Mathf.PI) + 0.3f) / 0.6f);
        }
        // Darkness changes by at most 0.25 per unscaled second, so a full swing takes 4 seconds.
        _night = Mathf.MoveTowards(_night, night, Time.unscaledDeltaTime * 0.25f);
        // Changes under 0.01 are skipped, which avoids recolouring every layer each frame.
        if (Mathf.Abs(_night - _applied) < 0.01f) return;

        _applied = _night;
        // Unity's null check drops layers whose images have been destroyed.
        NightLayers.RemoveAll(layer => !layer);
        foreach (var layer in NightLayers)
            layer.color = new Color(0f, 0f, 0f, _applied * 0.45f);
    }

    private static float _night;

    internal static void Create()
    {
        // Glow doubles as the created flag; Dispose nulls it, so the next Create rebuilds
        // everything.
        if (Glow) return;

        Glow = Build(128, 128, (x, y) =>
        {
            float d = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) / 64f);
            // Radial falloff: d runs from 0 at the centre to 1 at radius 64, so alpha at half
            // radius is 0.5^2.2, about 0.22.
            return Mathf.Pow(1f - d, 2.2f);
        }, default(Vector4));

        // A fixed seed makes the haze dither identical on every build.
        var grain = new System.Random(7);
        Haze = Build(1024, 1024, (x, y) =>
        {
            float r = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(511.5f, 511.5f)) / 512f);
            // The difference of two uniform samples gives dither within ±0.12, scaled by 1 - r so
            // it fades out toward the edge.
            float dither = (float)(grain.NextDouble() - grain.NextDouble()) * 0.12f * (1f - r);
            // The (1 - r²) factor forces the Gaussian to exactly 0 at radius 512.
            return Mathf.Exp(-r * r * 5f) * (1f - r * r) + dither;
        }, default(Vector4));

        // A 64-pixel rounded box with corner radius 16 and a 20-pixel slicing border; 0.5 minus
        // the distance gives about a one-pixel antialiased edge.
        Rounded = Build(64, 64, (x, y) => Mathf.Clamp01(0.5f - Box(x, y, 64, 16f)), new Vector4(20f, 20f, 20f, 20f));
        Diamond = Build(32, 32, (x, y) => Mathf.Clamp01(15.5f - Mathf.Abs(x - 15.5f) - Mathf.Abs(y - 15.5f)), default(Vector4));
        // Fade peaks at 1 in the middle column and drops to 0 at both ends; Sheen ramps
        // quadratically from 0 on row 0 to 1 on row 63.
        Fade = Build(128, 4, (x, y) => Mathf.Sin(Mathf.PI * x / 127f), default(Vector4));
        Sheen = Build(4, 64, (x, y) => Mathf.Pow(y / 63f, 2f), default(Vector4));
        ThinRing = Build(256, 256, (x, y) =>
        {
            // Distance from a circle of radius 126 about the centre; alpha stays above zero only
            // within 1.2 pixels of it, giving a thin ring.
            float d = Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(127.5f, 127.5f)) - 126f);
            return Mathf.Clamp01(1.2f - d);
        }, default(Vector4));
        Panel = Build(64, 64, (x, y) => Mathf.Clamp01(0.5f - Box(x, y, 64, 6f)), new Vector4(12f, 12f, 12f, 12f));
        Frame = Build(64, 64, (x, y) =>
        {
            float d = Box(x, y, 64, 6f);
            // The inside mask times clamp(d + 2.5) keeps only about the outermost 3 pixels of the
            // box, drawing an outline.
            return Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2.5f);
        }, new Vector4(12f, 12f, 12f, 12f));
        FrameInner = Build(64, 64, (x, y) =>
        {
            // Shifting the distance by 5 moves a thinner band, about 2 pixels, five pixels inside
            // the box edge.
            float d = Box(x, y, 64, 6f) + 5f;
            return Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 1.5f);
        }, new Vector4(14f, 14f, 14f, 14f));
        InnerShadow = Build(64, 64, (x, y) =>
        {
            float d = Box(x, y, 64, 6f);
            // Inside the box, alpha is 1 at the edge and falls to 0 at 22 pixels in, shaped by the
            // 2.2 power.
            return Mathf.Clamp01(0.5f - d) * Mathf.Pow(Mathf.Clamp01(1f + d / 22f), 2.2f);
        }, new Vector4(26f, 26f, 26f, 26f));
        Corner = Build(48, 48, (x, y) =>
        {
            float px = x + 0.5f, py = y + 0.5f;
            // a and b are lines along row 3 and column 3 that fade out by 46 pixels; c is the
            // Manhattan distance to (12, 12), drawn as a diamond outline at 6.5 with a filled core
            // below 2.5.
            float a = Mathf.Clamp01(1.2f - Mathf.Abs(py - 3f)) * Mathf.Clamp01(1f - px / 46f);
            float b = Mathf.Clamp01(1.2f - Mathf.Abs(px - 3f)) * Mathf.Clamp01(1f - py / 46f);
            float c = Mathf.Abs(px - 12f) + Mathf.Abs(py - 12f);
            float d = Mathf.Clamp01(1f - Mathf.Abs(c - 6.5f)) + Mathf.Clamp01(2.5f - c);
            return Mathf.Max(Mathf.Max(a, b), Mathf.Clamp01(d));
        }, default(Vector4));

        Grain = Noise(128);
        Vignette = Build(256, 256, (x, y) =>
        {
            float d = new Vector2((x + 0.5f - 128f) / 128f, (y + 0.5f - 128f) / 128f).magnitude;
            // Dividing by 1.4142 makes the corners about 1; alpha is 0 below 0.38 and rises to 1
            // at the corners.
            return Mathf.Pow(Mathf.Clamp01((d / 1.4142f - 0.38f) / 0.62f), 1.7f);
        }, default(Vector4));
    }

    // Hashed lattice values for the grain noise.
    private static float Lattice(int x, int y, int period, int seed)
    {
        // Coordinates wrap into [0, period) even when negative, so the noise tiles; the hash
        // result is reduced to 0..1 through its low 16 bits.
        int h = ((x % period + period) % period) * 374761393 + ((y % period + period) % period) * 668265263 + seed * int.MaxValue;
        h = (h ^ (h >> 13)) * 1274126177;
        h = h ^ (h >> 16);
        return (h & 0xFFFF) / 65535f;
    }

    private static float Value(float x, float y, int period, int seed)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float tx = x - ix, ty = y - iy;
        // Smoothstep weights make the interpolation between lattice corners ease in and out.
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float top = Mathf.Lerp(Lattice(ix, iy, period, seed), Lattice(ix + 1, iy, period, seed), tx);
        float bottom = Mathf.Lerp(Lattice(ix, iy + 1, period, seed), Lattice(ix + 1, iy + 1, period, seed), tx);
        return Mathf.Lerp(top, bottom, ty);
    }

    /// <summary>Tileable soft grain texture, baked once.</summary>
    private static Texture2D Noise(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // For size 128 the three octaves use periods 8, 16 and 32, each spanning the texture
            // exactly, so the sum tiles; the weights add up to 1.
            float n = 0.50f * Value(x / 16f, y / 16f, size / 16, 1)
                + 0.30f * Value(x / 8f, y / 8f, size / 8, 2)
                + 0.20f * Value(x / 4f, y / 4f, size / 4, 3);
            // Contrast stretch: n of 0.35 or less becomes transparent, and about 0.91 or more
            // becomes fully opaque.
            float shade = Mathf.Clamp01((n - 0.35f) * 1.8f);
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(shade * 255));
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        Owned.Add(texture);
        return texture;
    }

    /// <summary>Signed distance to a box of half-width size/2 inset by the rounded corner radius.</summary>
    private static float Box(int x, int y, int size, float radius)
    {
        float offset = size / 2f;
        float dx = Mathf.Abs(x + 0.5f - offset) - (offset - radius);
        float dy = Mathf.Abs(y + 0.5f - offset) - (offset - radius);
        // Negative inside the rounded box and positive outside. Example: size 64, radius 16, pixel
        // (0, 32): dx = 15.5, dy = -15.5, result 15.5 - 16 = -0.5, so Rounded's alpha there is 1.
        return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
            + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
    }

    /// <summary>
    /// The alpha function is clamped and written as white pixels, so Image colours tint the sprites
    /// freely; border sets the nine-slice margins, and the sprite uses 100 pixels per unit with a
    /// centred pivot.
    /// </summary>
    private static Sprite Build(int width, int height, System.Func<int, int, float> alpha, Vector4 border)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float a = Mathf.Clamp01(alpha(x, y));
                pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            }
        texture.SetPixels32(pixels);
        texture.Apply();

        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect, border);
        Owned.Add(texture);
        Owned.Add(sprite);
        return sprite;
    }

    internal static void Dispose()
    {
        // Only live objects are destroyed; entries already gone are skipped.
        foreach (var owned in Owned)
            if (owned) Object.Destroy(owned);
        Owned.Clear();
        NightLayers.Clear();
        // Resetting to -1 makes new night layers start transparent again.
        _applied = -1f;
        Glow = Haze = Rounded = Diamond = Fade = Sheen = ThinRing = Vignette = null;
        Panel = Frame = FrameInner = InnerShadow = Corner = null;
        Grain = null;
    }
}
