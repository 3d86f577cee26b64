/*
 * Builds the menu's uGUI pieces as chains of RectTransform children. Each piece inherits its
 * parent's layer, and later siblings draw over earlier ones, so the order of creation sets the
 * layering. Fonts come from the inventory window through LoadFonts; until it succeeds, Font and
 * BodyFont are null and texts keep TextMeshPro's default font. Plaque, Surface and Ornate try the
 * game's packaged sprites through RewardsAssets.Optional and use RewardsArt's generated art when
 * those are absent. Every image and text made here starts with raycasts off, so decoration does
 * not take clicks unless a caller turns them on.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Builders for the uGUI fragments of the menu: widgets, text, plates and frames.</summary>
namespace Rewards
{
    internal static class RewardsKit
    {
        // The game's fonts, read from the inventory window.
        internal static TMP_FontAsset Font, BodyFont;

        /// <summary>Reads the inventory window's fonts: the container name's font for headers, the take-all button's for body text.</summary>
        internal static void LoadFonts()
        {
            InventoryGui ig = InventoryGui.instance;
            // With no inventory window, this returns without touching the fonts, so a later call
            // can still fill them in.
            if (!ig) return;
            Font = ig.m_containerName.font;
            // The take-all button, or a TMP_Text under it, can be missing; the next line then
            // falls back to the header font for body text.
            TMP_Text takeAll = ig.m_takeAllButton ? ig.m_takeAllButton.GetComponentInChildren<TMP_Text>(true) : null;
            BodyFont = takeAll && takeAll.font ? takeAll.font : Font;
        }

        /// <summary>Points a body text at the game's body font.</summary>
        internal static TMP_Text Body(TMP_Text text)
        {
            // If body text has not been loaded, the text keeps the font it already has.
            if (BodyFont) text.font = BodyFont;
            return text;
        }

        /// <summary>Localizes a key through the game's localization.</summary>
        internal static string L(string key, params string[] words) =>
            Localization.instance != null ? Localization.instance.Localize(key, words) : key;

        /// <summary>
        /// Gives a frame-rate-independent fraction for easing a value toward a target: with rate 10
        /// and a 16 ms frame it is 1 - e^-0.16 ≈ 0.15. The frame time is capped at 0.1 s, so after
        /// a long hitch the step stops at 1 - e^-1 ≈ 0.63 for rate 10 instead of snapping. Unscaled
        /// time keeps the easing running while timeScale is zero.
        /// </summary>
        internal static float Ease(float rate) => 1f - Mathf.Exp(-rate * Mathf.Min(Time.unscaledDeltaTime, 0.1f));

        /// <summary>
        /// Writes at most two decimals, drops trailing zeros and always uses '.' as the separator:
        /// 2.456 becomes "2.46" and 3 becomes "3".
        /// </summary>
        internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Creates an empty RectTransform child widget for uGUI layouts.</summary>
        internal static RectTransform Rect(Transform parent, string name)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the new rect's local values rather than adjusting them to keep
            // its world position under the parent.
            rect.SetParent(parent, false);
            // The layer is copied so that whatever renders or culls the parent's layer treats the
            // child the same way.
            rect.gameObject.layer = parent.gameObject.layer;
            return rect;
        }

        /// <summary>Positioned and sized child widget, anchored at the parent's centre.</summary>
        internal static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position = default)
        {
            var rect = Rect(parent, name);
            // With both anchors at the centre, sizeDelta is the absolute size and anchoredPosition
            // is an offset from the parent's centre.
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>Stretches a rect across its parent, inset on every side.</summary>
        internal static RectTransform Stretch(RectTransform rect, float inset = 0f)
        {
            // With anchors at the parent's corners, the offsets are distances from its edges:
            // inset 4 leaves a 4-unit gap on each side, and a negative inset pushes the rect out
            // past the parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            return rect;
        }

        /// <summary>An Image centred on its parent, sliced when the sprite has a border.</summary>
        internal static Image Image(Transform parent, string name, Sprite sprite, Color color, Vector2 size = default, Vector2 position = default)
        {
            Image image = Rect(parent, name, size, position).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            // Only sprites with a border are sliced. Borderless sprites stay Simple and stretch
            // whole. A null sprite draws a flat rectangle in the given colour.
            if (sprite && sprite.border != Vector4.zero) image.type = UnityEngine.UI.Image.Type.Sliced;
            return image;
        }

        /// <summary>An Image stretched across its parent.</summary>
        internal static Image Fill(Transform parent, string name, Sprite sprite, Color color, float border = 0f)
        {
            // The zero size and position are placeholders, replaced by Stretch with the border
            // value as the inset.
            Image image = Image(parent, name, sprite, color, Vector2.zero, Vector2.zero);
            Stretch(image.rectTransform, border);
            return image;
        }

        /// <summary>Creates a wrapping TMP_Text widget that takes no raycasts.</summary>
        internal static TMP_Text Text(Transform parent, string name, string content, float size, Color color, TextAlignmentOptions align)
        {
            var rect = Rect(parent, name);
            // The object stays inactive while the component is added and the font is set. The new
            // component's Awake and OnEnable therefore wait until SetActive(true), when the game
            // font is already in place.
            rect.gameObject.SetActive(false);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font) text.font = Font;
            rect.gameObject.SetActive(true);
            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // With rich text on, tags inside content render as formatting rather than as literal
            // characters.
            text.richText = true;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            return text;
        }

        /// <summary>Creates TMP_Text widget, wrapping its text to a bounded box</summary>
        internal static TMP_Text Text(Transform parent, string name, string content, float size, Color color, TextAlignmentOptions align, Vector2 boxSize, Vector2 position)
        {
            TMP_Text text = Text(parent, name, content, size, color, align);
            // Applies the same centred placement as the sized Rect overload, after the text
            // exists.
            text.rectTransform.anchorMax = text.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            text.rectTransform.sizeDelta = boxSize;
            text.rectTransform.anchoredPosition = position;
            return text;
        }

        /// <summary>A bold, unwrapped title with a drop shadow behind it.</summary>
        internal static TMP_Text Title(Transform parent, string name, string content, float size, Color color, float spacing)
        {
            // The black copy is the parent and the coloured face is its child. The face draws
            // after the shadow and moves with it.
            TMP_Text shadow = Text(parent, name + "Shadow", content, size, new Color(0f, 0f, 0f, 0.75f), TextAlignmentOptions.Center);
            TMP_Text face = Text(shadow.transform, name, content, size, color, TextAlignmentOptions.Center);
            // The face is stretched over the shadow and moved 2 units left and up, so the shadow
            // shows down and to the right.
            Stretch(face.rectTransform, 0f).anchoredPosition = new Vector2(-2f, 2f);
            // Both copies share spacing, weight and no-wrap, so their glyphs line up exactly.
            shadow.characterSpacing = face.characterSpacing = spacing;
            shadow.fontStyle = face.fontStyle = FontStyles.Bold;
            shadow.textWrappingMode = face.textWrappingMode = TextWrappingModes.NoWrap;
            // Only the face is returned. Changing its text leaves its parent shadow showing the
            // old string unless that is changed too.
            return face;
        }

        /// <summary>Sets a LayoutElement's preferred and flexible sizes, adding one when missing.</summary>
        internal static LayoutElement Layout(Component target, float height, float width = -1f, float flexibleHeight = -1f, float flexibleWidth = -1f)
        {
            // -1 is LayoutElement's unset value, so by default only the preferred height is
            // applied and layout groups ignore the other three sizes.
            LayoutElement element = target.GetComponent<LayoutElement>() ?? target.gameObject.AddComponent<LayoutElement>();
            element.preferredHeight = height;
            element.preferredWidth = width;
            element.flexibleHeight = flexibleHeight;
            element.flexibleWidth = flexibleWidth;
            return element;
        }

        /// <summary>An engraved divider line with two studs and a centre gem.</summary>
        internal static void Rule(Transform parent, float width, Color color, Vector2 position)
        {
            Image(parent, "Engrave", RewardsArt.Fade, new Color(0f, 0f, 0f, 0.6f), new Vector2(width, 1f), position + new Vector2(0f, -1f));
            Image(parent, "Line", RewardsArt.Fade, color, new Vector2(width, 1f), position);
            foreach (float side in new float[] {-1f, 1f})
                Image(parent, "Stud", RewardsArt.Diamond, new Color(color.r, color.g, color.b, 0.6f), new Vector2(5f, 5f), position + new Vector2(side * width * 0.2f, 0f));

            Image(parent, "GemShadow", RewardsArt.Diamond, new Color(0f, 0f, 0f, 0.7f), new Vector2(15f, 15f), position);
            Image(parent, "Gem", RewardsArt.Diamond, color, new Vector2(10f, 10f), position);
        }

        /// <summary>A plate: base, stone surface, inner shadow, a top bevel, an iron frame and a tinted border. <paramref name="sunken"/> drops the bevel and deepens the shadow.</summary>
        internal static (Image Base, Image Border) Plaque(Transform parent, Color fill, Color border, bool sunken = false, float scale = 1f)
        {
            Image floor = Fill(parent, "Base", RewardsArt.Panel, fill, 0f);
            // A larger pixelsPerUnitMultiplier draws the sliced borders thinner. The inner shadow
            // below uses twice the scale, so its edges come out half as thick as the base's.
            floor.pixelsPerUnitMultiplier = scale;
            // The stone's alpha follows the fill's alpha, so a translucent plate stays
            // translucent. The fallback grain uses a fixed faint warm tint.
            Surface(parent, "va_tile_stone", new Color(0.42f, 0.40f, 0.38f, fill.a), 2f, 320f,
                new Color(1f, 0.88f, 0.7f, 0.04f));
            // A sunken plate gets a darker inner shadow, 0.85 against 0.5.
            Fill(parent, "Inner", RewardsArt.InnerShadow, new Color(0f, 0f, 0f, sunken ? 0.85f : 0.5f), 0f).pixelsPerUnitMultiplier = 2f * scale;

            if (!sunken)
            {
                RectTransform bevel = Rect(parent, "Bevel");
                // The bevel is anchored along the top edge. Its offsets make a strip 1 unit tall,
                // 3 units below the top and 8 units in from each side.
                bevel.anchorMin = new Vector2(0f, 1f); bevel.anchorMax = Vector2.one; bevel.pivot = new Vector2(0.5f, 1f);
                bevel.offsetMin = new Vector2(8f, -4f); bevel.offsetMax = new Vector2(-8f, -3f);
                Image band = bevel.gameObject.AddComponent<Image>();
                band.sprite = RewardsArt.Fade;
                band.color = new Color(1f, 0.92f, 0.78f, 0.16f);
                band.raycastTarget = false;
            }

            // Frame and border are added last, so they draw over the surface and the shadows.
            Fill(parent, "Frame", RewardsArt.Frame, RewardsArt.Iron, 0f).pixelsPerUnitMultiplier = scale;
            Image edge = Fill(parent, "Border", RewardsArt.FrameInner, border, 0f);
            edge.pixelsPerUnitMultiplier = scale;
            // Base and border are returned so callers can recolour the plate's fill and edge
            // later.
            return (floor, edge);
        }

        /// <summary>A stone field: the game's packaged tile when the game assets are present, else the generated grain.</summary>
        internal static RawImage Surface(Transform parent, string tile, Color color, float inset, float size, Color fallback)
        {
            Sprite sprite = RewardsAssets.Optional(tile);
            // Without the packaged tile, the generated grain takes the fallback colour and the
            // same inset. No size is passed, so its RewardsTile keeps its default.
            if (!sprite) return Grain(parent, fallback, inset);

            RectTransform rect = Stretch(Rect(parent, "Surface"), inset);
            var raw = rect.gameObject.AddComponent<RawImage>();
            // The RawImage uses the sprite's whole texture, not just the sprite's rectangle within
            // it.
            raw.texture = sprite.texture;
            raw.color = color;
            raw.raycastTarget = false;
            rect.gameObject.AddComponent<RewardsTile>().Size = size;
            return raw;
        }

        /// <summary>Wraps the frame in the game's own forged border, returns false when the game assets are absent.</summary>
        internal static bool Ornate(Transform parent, float scale)
        {
            Sprite corner = RewardsAssets.Optional("va_frame_corner");
            Sprite edgeH = RewardsAssets.Optional("va_frame_edge_h");
            Sprite edgeV = RewardsAssets.Optional("va_frame_edge_v");
            Sprite studH = RewardsAssets.Optional("va_frame_stud_h");
            Sprite studV = RewardsAssets.Optional("va_frame_stud_v");
            // Nothing is created unless all five sprites load, so a false return leaves the parent
            // untouched for another frame.
            if (!corner || !edgeH || !edgeV || !studH || !studV) return false;

            // At scale 1, corners sit 108 units outside each vertex, edges stop 242 units short of
            // each end, and edges are 62 units thick, centred on the parent's edge line.
            float band = 108f * scale;
            float run = 242f * scale;
            float depth = 62f * scale;

            // edges along the top and the bottom, and down each side
            foreach (float edge in new float[] {1f, 0f})
            {
                // On the first pass (edge = 1) this edge runs along the top, on the second along
                // the bottom.
                Image rule = Image(parent, "FrameEdge", edgeH, Color.white, Vector2.zero, Vector2.zero);
                rule.type = UnityEngine.UI.Image.Type.Tiled;
                // Tiles grow with scale: at scale 0.5 the multiplier is 2, which draws each tile
                // at half size.
                rule.pixelsPerUnitMultiplier = 1f / scale;
                RectTransform r = rule.rectTransform;
                r.anchorMin = new Vector2(0f, edge); r.anchorMax = new Vector2(1f, edge);
                r.offsetMin = new Vector2(run, -depth / 2f); r.offsetMax = new Vector2(-run, depth / 2f);

                // The same pass builds a vertical edge, on the right when edge is 1 and on the
                // left when it is 0.
                Image side = Image(parent, "FrameEdge", edgeV, Color.white, Vector2.zero, Vector2.zero);
                side.type = UnityEngine.UI.Image.Type.Tiled;
                side.pixelsPerUnitMultiplier = 1f / scale;
                RectTransform s = side.rectTransform;
                s.anchorMin = new Vector2(edge, 0f); s.anchorMax = new Vector2(edge, 1f);
                s.offsetMin = new Vector2(-depth / 2f, run); s.offsetMax = new Vector2(depth / 2f, -run);

                // a stud at the middle of each side
                RectTransform topStud = Image(parent, "FrameStud", studH, Color.white, new Vector2(86f, 106f) * scale, Vector2.zero).rectTransform;
                topStud.anchorMax = topStud.anchorMin = new Vector2(0.5f, edge);
                // The side stud swaps width and height, so it matches the top stud turned upright.
                RectTransform sideStud = Image(parent, "FrameStud", studV, Color.white, new Vector2(106f, 86f) * scale, Vector2.zero).rectTransform;
                sideStud.anchorMax = sideStud.anchorMin = new Vector2(edge, 0.5f);
            }

            // mirrored corners at the four outer vertices
            foreach (Vector2 vertex in new Vector2[] {new(0f, 1f), new(1f, 1f), new(0f, 0f), new(1f, 0f)})
            {
                // Corners are added after the edges, so they cover the edge ends.
                RectTransform c = Image(parent, "FrameCorner", corner, Color.white, Vector2.one * 350f * scale, Vector2.zero).rectTransform;
                c.anchorMax = c.anchorMin = vertex;
                c.pivot = new Vector2(0f, 1f);
                // With its top-left pivot pushed 108 units out, the 350-unit corner reaches 242
                // units inside the frame, exactly where the edges begin.
                c.anchoredPosition = new Vector2(vertex.x == 0f ? -band : band, vertex.y == 1f ? band : -band);
                // A negative scale mirrors the corner about its pivot, so each copy points into
                // the frame. The bottom-right vertex, for example, gets scale (-1, -1) and
                // position (108, -108).
                c.localScale = new Vector3(vertex.x == 0f ? 1f : -1f, vertex.y == 1f ? 1f : -1f, 1f);
            }
            return true;
        }

        /// <summary>Stone grain laid across a surface.</summary>
        internal static RawImage Grain(Transform parent, Color color, float inset)
        {
            RectTransform rect = Stretch(Rect(parent, "Grain"), inset);
            var raw = rect.gameObject.AddComponent<RawImage>();
            raw.texture = RewardsArt.Grain;
            raw.color = color;
            raw.raycastTarget = false;
            // The RewardsTile keeps its default Size, unlike Surface, which sets it.
            rect.gameObject.AddComponent<RewardsTile>();
            return raw;
        }

        /// <summary>Four corner ornaments, inset from the parent's corners.</summary>
        internal static void Corners(Transform parent, Color color, float size, float inset)
        {
            // Each ornament is turned about its bottom-left pivot so it reaches into the parent.
            // The top-left one turned -90° extends right and down, the top-right one at 180°
            // extends left and down, and the bottom-right one at 90° extends left and up.
            foreach ((Vector2 anchor, float angle) in new (Vector2 Anchor, float Angle)[]
            {
                (new Vector2(0f, 0f), 0f), (new Vector2(0f, 1f), -90f),
                (new Vector2(1f, 1f), 180f), (new Vector2(1f, 0f), 90f)
            })
            {
                RectTransform rect = Image(parent, "Corner", RewardsArt.Corner, color, new Vector2(size, size), Vector2.zero).rectTransform;
                rect.anchorMin = rect.anchorMax = anchor;
                rect.pivot = Vector2.zero;
                // The inset moves each pivot inward along both axes; for example, inset 6 puts the
                // top-right pivot at (-6, -6) from that corner.
                rect.anchoredPosition = new Vector2(anchor.x == 0f ? inset : -inset, anchor.y == 0f ? inset : -inset);
                rect.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
        }
    }
}
