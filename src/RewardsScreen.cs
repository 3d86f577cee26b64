/*
 * Builds a fullscreen modal rewards window on the root canvas above InventoryGui, layers a
 * backdrop, shade bands, a title header, a close control and content cards on it, and animates it
 * open and closed. Create builds the base window and returns null without an InventoryGui canvas.
 * Decorate and Card then add content, and each registers its rect in Cards. Show records every
 * card's resting position, then starts a fade, scale and staggered card rise. Hide starts a
 * fade-out from the current alpha. Animation advances only when the static Tick runs, which steps
 * every screen in the shared Moving list on unscaled time and drops the ones that have settled.
 */
using System;
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Rewards
{
    // Modal fullscreen window which parents itself to the InventoryGui canvas.
    internal sealed class RewardsScreen
    {
        // Draw above InventoryGui and its map.
        internal const int CanvasOrder = 605;
        internal const int EdgeInset = 2;
        /// <summary>
        /// Passed to RewardsKit.Ornate; when that call returns false, Card draws an iron frame, a
        /// border and corners instead.
        /// </summary>
        private const float OrnateScale = 0.16f;
        /// <summary>
        /// Only the plaque's width is fixed; its height follows the sprite's aspect, so a 1800 by
        /// 200 sprite becomes 900 by 100 units.
        /// </summary>
        private const float PlaqueWidth = 900f;
        /// <summary>
        /// Lowers the plaque header 48 units below the window's top edge.
        /// </summary>
        private const float PlaqueDrop = -48f;
        internal GameObject Root;
        internal RectTransform Window;
        /// <summary>
        /// Created lazily by Show or Hide; its alpha fades the whole window and its blocksRaycasts
        /// decides whether the window takes clicks.
        /// </summary>
        private CanvasGroup _group;

        /// <summary>
        /// Durations in seconds of unscaled time, so the animation still plays when the game's time
        /// scale is zero.
        /// </summary>
        private const float OpenTime = 0.18f;
        private const float CloseTime = 0.12f;
        private const float CardTime = 0.20f;
        /// <summary>
        /// Stagger between cards: card i begins i times 0.02 seconds after the window, so card 5
        /// starts at 0.1 and settles at 0.3 seconds.
        /// </summary>
        private const float CardDelay = 0.02f;
        /// <summary>
        /// Cards begin this many units below their resting position and rise into place.
        /// </summary>
        private const float CardRise = 14f;
        /// <summary>
        /// Shared by all screens; Tick steps each entry and removes it once Step reports it done.
        /// </summary>
        private static readonly List<RewardsScreen> Moving = new List<RewardsScreen>();

        /// <summary>
        /// True while a fade-out runs; Step picks the closing branch on it.
        /// </summary>
        internal bool Closing { get; private set; }

        private static Color Alpha(Color color, float alpha)
            => new Color(color.r, color.g, color.b, alpha);

        internal readonly List<RectTransform> Cards = new List<RectTransform>();
        /// <summary>
        /// Set by Create and shown uppercase under the title by BuildTitle.
        /// </summary>
        private string Subtitle = "";
        /// <summary>
        /// Runs when either close-control variant is clicked.
        /// </summary>
        private Action CloseAction = () => { };
        /// <summary>
        /// One entry per animated card, holding its resting position, recorded by Show and emptied
        /// by Finish.
        /// </summary>
        private readonly List<(RectTransform Card, CanvasGroup Group, Vector2 Target)> _cascade
            = new List<(RectTransform Card, CanvasGroup Group, Vector2 Target)>();
        /// <summary>
        /// Unscaled time at which the current open or close began; Step measures elapsed time from
        /// it.
        /// </summary>
        private float _start;
        /// <summary>
        /// Window alpha at the moment Hide ran, so a close that interrupts an open fades from
        /// there, for example from 0.6 to 0.
        /// </summary>
        private float _closeFrom = 1f;

        /// <summary>
        /// Reuses an existing CanvasGroup so repeated calls never stack a second one on the same
        /// object.
        /// </summary>
        private static CanvasGroup Group(GameObject target)
            => target.TryGetComponent(out CanvasGroup found) ? found : target.AddComponent<CanvasGroup>();

        /// <summary>
        /// Cubic ease-out. t is clamped, so any time past the duration gives exactly 1, which Step
        /// uses to detect the end; t of 0.5 gives 0.875.
        /// </summary>
        private static float Out(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        internal static RewardsScreen Create(string name, string subtitle, Action close)
        {
            // Attach to the root canvas of InventoryGui; without it there is no window.
            Canvas canvas = InventoryGui.instance
                ? InventoryGui.instance.GetComponentInParent<Canvas>()
                : null;
            // Callers must handle a null screen here.
            if (!canvas)
                return null;

            // Art and fonts are prepared before any element below uses them.
            RewardsArt.Create();
            RewardsKit.LoadFonts();
            RewardsScreen screen = new RewardsScreen();
            screen.Window = RewardsKit.Stretch(RewardsKit.Rect(canvas.rootCanvas.transform, name), 0f);
            screen.Root = screen.Window.gameObject;
            // A nested canvas with overrideSorting takes its own sorting order, so the window
            // draws above InventoryGui whatever its parent's order.
            Canvas overlay = screen.Root.AddComponent<Canvas>();
            overlay.overrideSorting = true;
            overlay.sortingOrder = CanvasOrder;
            // Lets clicks reach graphics under this nested, separately sorted canvas.
            screen.Root.AddComponent<GraphicRaycaster>();
            // Every canvas layout change calls Fit.
            screen.Root.AddComponent<RewardsCanvasLayout>().Changed = screen.Fit;

            // A fullscreen blocker receives every click, including the gaps
            // between the cards.
            Image shield = RewardsKit.Fill(screen.Window, "Backdrop", null,
                                           new Color(0.05f, 0.038f, 0.028f, 1f), 0f);
            // Makes the opaque backdrop catch every click that lands between the cards.
            shield.raycastTarget = true;
            RewardsArt.Night(screen.Window, 0.2f);
            RewardsKit.Image(screen.Window, "Nebula", RewardsArt.Haze,
                             Alpha(RewardsArt.Gold, 0.04f), new Vector2(3200f, 3200f), Vector2.zero);
            RewardsKit.Fill(screen.Window, "Vignette", RewardsArt.Vignette,
                            new Color(0, 0, 0, 0.55f), 0f);
            screen.Subtitle = subtitle;
            screen.CloseAction = close;
            return screen;
        }

        internal void Show()
        {
            RewardsAudio.Play("SkillTree_Tab", 0.15f);
            // Snaps any unfinished cascade to rest first, so the positions recorded below are true
            // targets. Calling Show twice would otherwise stack another 14-unit drop on each card.
            Finish();
            // ReferenceEquals skips Unity's overloaded null check; the group is created once and
            // kept.
            if (ReferenceEquals(_group, null))
                _group = Group(Root);
            Closing = false;
            // These starting values equal what Step sets at t = 0, so the first frame does not
            // jump.
            _group.alpha = 0f;
            _group.blocksRaycasts = true;
            Window.localScale = Vector3.one * 0.97f;
            foreach (RectTransform card in Cards)
                if (card)
                {
                    CanvasGroup group = Group(card.gameObject);
                    group.alpha = 0f;
                    // The resting position is stored before the card is pushed down by CardRise.
                    _cascade.Add((card, group, card.anchoredPosition));
                    card.anchoredPosition += new Vector2(0f, -CardRise);
                }
            _start = Time.unscaledTime;
            // Guards against a duplicate entry, which would step the screen twice per Tick.
            if (!Moving.Contains(this))
                Moving.Add(this);
        }

        internal void Hide()
        {
            // Nothing to fade when the root is destroyed or already inactive.
            if (!Root || !Root.activeSelf)
                return;
            // Read before Finish, because Finish forces the alpha to 1.
            _closeFrom = _group ? _group.alpha : 1f;
            Finish();
            if (ReferenceEquals(_group, null))
                _group = Group(Root);
            _group.alpha = _closeFrom;
            Closing = true;
            // Clicks stop reaching the window while it fades out.
            _group.blocksRaycasts = false;
            _start = Time.unscaledTime;
            if (!Moving.Contains(this))
                Moving.Add(this);
        }

        /// <summary>
        /// Jumps every animated value to its final open state: cards at their targets, full alpha,
        /// unit scale and blocking raycasts.
        /// </summary>
        private void Finish()
        {
            foreach ((RectTransform card, CanvasGroup group, Vector2 target) in _cascade)
                if (card)
                {
                    card.anchoredPosition = target;
                    group.alpha = 1f;
                }
            _cascade.Clear();
            if (Window)
                Window.localScale = Vector3.one;
            // _group is unset until the first Show or Hide.
            if (_group)
            {
                _group.alpha = 1f;
                _group.blocksRaycasts = true;
            }
        }

        /// <summary>
        /// Advances one frame and returns true when the screen should leave Moving, either because
        /// its root is gone or because the animation has ended.
        /// </summary>
        private bool Step(float now)
        {
            if (!Root)
                return true;
            float elapsed = now - _start;
            if (Closing)
            {
                // For example, 0.06 seconds into a close gives Out(0.5) = 0.875, so alpha is
                // _closeFrom times 0.125 and the scale is about 0.9825.
                float closeT = Out(elapsed / CloseTime);
                _group.alpha = _closeFrom * (1f - closeT);
                Window.localScale = Vector3.one * Mathf.Lerp(1f, 0.98f, closeT);
                if (closeT < 1f)
                    return false;
                // Finish restores alpha, raycast blocking and scale while the root is inactive,
                // and Show resets the alpha to 0 later.
                Closing = false;
                Finish();
                Root.SetActive(false);
                return true;
            }

            // The window's fade and scale run on the 0.18-second open curve, separate from the
            // card timings.
            float t = Out(elapsed / OpenTime);
            _group.alpha = t;
            Window.localScale = Vector3.one * Mathf.Lerp(0.97f, 1f, t);
            bool settled = t >= 1f;
            for (int i = 0; i < _cascade.Count; i++)
            {
                (RectTransform card, CanvasGroup group, Vector2 target) = _cascade[i];
                if (!card)
                    continue;
                // Card 3 at 0.1 seconds gives (0.1 - 0.06) / 0.2 = 0.2, and Out(0.2) ≈ 0.488, so
                // it sits about 7.2 units low. A negative time clamps to 0, and the card stays
                // hidden and fully lowered.
                float ct = Out((elapsed - i * CardDelay) / CardTime);
                group.alpha = ct;
                card.anchoredPosition = target + new Vector2(0f, -CardRise * (1f - ct));
                // The screen settles only when the window and every live card have reached 1, at
                // about 0.2 + 0.02 × (n − 1) seconds for n cards.
                settled &= ct >= 1f;
            }
            if (settled)
                Finish();
            return settled;
        }

        internal static void Tick()
        {
            if (Moving.Count == 0)
                return;
            float now = Time.unscaledTime;
            // RemoveAll calls Step once per screen and drops those that return true; Step itself
            // never edits Moving.
            Moving.RemoveAll(screen => screen.Step(now));
        }

        // Dark shade bands, the title header and the close button.
        internal void Decorate()
        {
            // Two fading shades, top and bottom, give the interior edge depth.
            Shade(new Vector2(0f, 1f), 0f);
            // Rotating the bottom band 180 degrees flips the sheen, so both bands fade toward the
            // interior.
            Shade(new Vector2(0f, 0f), 180f);
            BuildTitle();
            BuildClose();
        }

        private void Shade(Vector2 anchor, float rotation)
        {
            // Size and position are zero here and set through anchors, pivot and sizeDelta below.
            RectTransform rect = RewardsKit.Image(Window, "Shade", RewardsArt.Sheen,
                                                  new Color(0f, 0f, 0f, 0.6f),
                                                  Vector2.zero, Vector2.zero).rectTransform;
            rect.anchorMin = new Vector2(0f, anchor.y);
            rect.anchorMax = new Vector2(1f, anchor.y);
            // Pivot y matches the anchor, so each 220-unit band grows inward from its edge; a turned
            // band takes the opposite pivot, so the turn swings it back inside. Zero width in
            // sizeDelta makes it span the full width between the anchors.
            rect.pivot = new Vector2(0.5f, rotation == 0f ? anchor.y : 1f - anchor.y);
            rect.sizeDelta = new Vector2(0f, 220f);
            // Rotation runs about the pivot set above.
            rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
        }

        // A card: shadowed stone body with an ornate frame, or an
        // iron frame, gold-dim border and corners when no ornament is available.
        internal RectTransform Card(string name, Vector2 anchor, Vector2 size, Vector2 position)
        {
            RectTransform rect = RewardsKit.Rect(Window, name);
            // The anchor also serves as pivot, so position offsets a point on the card from the
            // same relative point on the window.
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            Image shadow = RewardsKit.Image(rect, "Shadow", RewardsArt.Rounded,
                                            new Color(0f, 0f, 0f, 0.5f), Vector2.zero, Vector2.zero);
            shadow.pixelsPerUnitMultiplier = 0.8f;
            // The shadow rect is stretched with a -10 inset and moved 4 units down.
            RewardsKit.Stretch(shadow.rectTransform, -10f)
                      .anchoredPosition = new Vector2(0f, -4f);
            Image body = RewardsKit.Fill(rect, "Body", RewardsArt.Panel, RewardsArt.Plate, 0f);
            // The stone body takes clicks on the card itself.
            body.raycastTarget = true;
            RewardsKit.Surface(rect,
                               "va_tile_stone",
                               new Color(0.5f, 0.48f, 0.46f, 1f), 2f,
                               420f,
                               new Color(1f, 0.88f, 0.7f, 0.05f));
            RewardsKit.Fill(rect, "Inner", RewardsArt.InnerShadow,
                            new Color(0f, 0f, 0f, 0.8f), 0f);
            RewardsKit.Fill(rect, "Sheen", RewardsArt.Sheen,
                            new Color(1f, 0.9f, 0.7f, 0.045f), 3f);
            RewardsArt.Night(rect, 1.6f);
            // Ornate returns false when it cannot add its frame, and the drawn iron frame is used
            // instead.
            if (!RewardsKit.Ornate(rect, OrnateScale))
            {
                RewardsKit.Fill(rect, "Frame", RewardsArt.Frame, RewardsArt.Iron, 0f);
                RewardsKit.Fill(rect, "Border", RewardsArt.FrameInner,
                                Alpha(RewardsArt.GoldDim, 0.8f), 0f);
                RewardsKit.Corners(rect, RewardsArt.GoldDim, 30f, EdgeInset);
            }

            // Contents are absolute-positioned and ignored by any layout group.
            foreach (Transform child in rect)
                child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Registration puts the card into Show's cascade and Fit's scale reset, so cards must
            // exist before Show.
            Cards.Add(rect);
            return rect;
        }

        private void BuildTitle()
        {
            // Optional yields a missing sprite when the artwork is absent, which selects the drawn
            // Card header below.
            Sprite art = RewardsAssets.Optional("va_plaque");
            RectTransform rect;
            if (art)
            {
                // Stone plaque artwork, sized to keep its aspect ratio.
                rect = RewardsKit.Rect(Window, "Title");
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
                // The 660 by 100 rect only anchors the text; the 900-wide plaque, centered on it,
                // extends past its sides.
                rect.sizeDelta = new Vector2(660f, 100f);
                rect.anchoredPosition = new Vector2(0f, PlaqueDrop);
                Vector2 size = new Vector2(PlaqueWidth, PlaqueWidth * art.rect.height / art.rect.width);
                Image plaque = RewardsKit.Image(rect, "Plaque", art, Color.white, size, Vector2.zero);
                plaque.type = Image.Type.Simple;
                plaque.preserveAspect = true;
                // Added here by hand because this branch does not go through Card, which registers
                // itself.
                Cards.Add(rect);
            }
            else
            {
                rect = Card("Title", new Vector2(0.5f, 1f), new Vector2(640f, 84f),
                            new Vector2(0f, -16f));
                RewardsKit.Image(rect, "AccentTop", RewardsArt.Fade, RewardsArt.Gold,
                                 new Vector2(560f, 2f), new Vector2(0f, 40f));
                RewardsKit.Rule(rect, 460f, Alpha(RewardsArt.Gold, 0.7f),
                                new Vector2(0f, -38f));

                // Gold diamonds on either side.
                foreach (float side in new[] { -1f, 1f })
                {
                    RewardsKit.Image(rect, "GemGlow", RewardsArt.Glow,
                                     Alpha(RewardsArt.Gold, 0.35f), new Vector2(60f, 60f),
                                     new Vector2(side * 320f, 0f));
                    RewardsKit.Image(rect, "Gem", RewardsArt.Diamond, RewardsArt.Gold,
                                     new Vector2(18f, 18f), new Vector2(side * 320f, 0f));
                }
            }

            // Title and subtitle centered in the header.
            TMP_Text title = RewardsKit.Title(rect, "Name", RewardsKit.L("$rw_title").ToUpperInvariant(), 36f,
                                              RewardsArt.Gold, 12f);
            // The text sits inside a parent rect, and that parent is positioned here.
            RectTransform titleRect = (RectTransform)title.transform.parent;
            titleRect.anchorMin = titleRect.anchorMax = new Vector2(0.5f, 0.5f);
            titleRect.sizeDelta = new Vector2(600f, 46f);
            // Text offsets differ slightly between the plaque and the drawn header.
            titleRect.anchoredPosition = new Vector2(0f, art ? 11f : 10f);
            TMP_Text sub = RewardsKit.Text(rect, "Subtitle", Subtitle.ToUpperInvariant(), 13f,
                                           RewardsArt.Grey,
                                           TextAlignmentOptions.Center, new Vector2(600f, 20f),
                                           new Vector2(0f, art ? -27f : -22f));
            sub.characterSpacing = 8f;
        }

        // Close medallion; falls back to a rounded box.
        private void BuildClose()
        {
            // The medallion sprite is used when present; otherwise a rounded box with a ring and a
            // × label is drawn.
            Sprite medal = RewardsAssets.Optional("va_close");
            if (medal)
            {
                Image coin = RewardsKit.Image(Window, "Close", medal,
                                              new Color(0.88f, 0.88f, 0.88f, 1f),
                                              new Vector2(36f, 36f), Vector2.zero);
                coin.rectTransform.anchorMin = coin.rectTransform.anchorMax
                    = new Vector2(1f, 1f);
                // Placed 40 units left of and 38 below the window's top-right corner.
                coin.rectTransform.anchoredPosition = new Vector2(-40f, -38f);
                coin.raycastTarget = true;
                Image shine = RewardsKit.Image(coin.transform, "Glow", RewardsArt.Glow,
                                               Color.clear, new Vector2(60f, 60f), Vector2.zero);
                // As the first sibling, the glow draws behind the medallion and is transparent
                // until hovered.
                shine.transform.SetAsFirstSibling();
                RewardsPointer coinPointer = coin.gameObject.AddComponent<RewardsPointer>();
                // Hover brightens the tint, lights the glow and enlarges the medallion by 6%; Exit
                // restores each value.
                coinPointer.Enter = () =>
                {
                    coin.color = Color.white;
                    shine.color = Alpha(RewardsArt.Gold, 0.22f);
                    coin.rectTransform.localScale = Vector3.one * 1.06f;
                };
                coinPointer.Exit = () =>
                {
                    coin.color = new Color(0.88f, 0.88f, 0.88f, 1f);
                    shine.color = Color.clear;
                    coin.rectTransform.localScale = Vector3.one;
                };
                // CloseAction is read at click time, so it uses the field's value when clicked.
                coinPointer.Click = () => CloseAction();
                // Registered so the close control fades in with the cascade and is reset by Fit.
                Cards.Add(coin.rectTransform);
                return;
            }

            Image close = RewardsKit.Image(Window, "Close", RewardsArt.Rounded,
                                           new Color(0.08f, 0.06f, 0.05f, 1f),
                                           new Vector2(32f, 32f), Vector2.zero);
            close.rectTransform.anchorMin = close.rectTransform.anchorMax = new Vector2(1f, 1f);
            close.rectTransform.anchoredPosition = new Vector2(-40f, -38f);
            close.raycastTarget = true;
            Image ring = RewardsKit.Image(close.transform, "Ring", RewardsArt.ThinRing,
                                          RewardsArt.GoldDim, new Vector2(34f, 34f), Vector2.zero);
            TMP_Text label = RewardsKit.Text(close.transform, "Label", "\u00D7", 26f, RewardsArt.Gold,
                                             TextAlignmentOptions.Center, new Vector2(32f, 32f),
                                             new Vector2(0f, 1f));
            RewardsPointer pointer = close.gameObject.AddComponent<RewardsPointer>();
            pointer.Enter = () => { ring.color = RewardsArt.Gold; label.color = RewardsArt.Parchment; };
            pointer.Exit = () => { ring.color = RewardsArt.GoldDim; label.color = RewardsArt.Gold; };
            pointer.Click = () => CloseAction();
            Cards.Add(close.rectTransform);
        }

        // Reset every card to unit scale whenever the canvas layout changes.
        internal void Fit()
        {
            // Cards with a RewardsButton get BaseScale set to 1 instead of having localScale
            // written directly.
            foreach (RectTransform card in Cards)
                if (card)
                {
                    if (card.TryGetComponent(out RewardsButton button))
                        button.BaseScale = 1f;
                    else
                        card.localScale = Vector3.one;
                }
        }
    }

    // Tiles a texture across its rect, one repeat per Size units.
    internal sealed class RewardsTile : MonoBehaviour
    {
        /// <summary>
        /// World units per texture repeat: a 512 by 256 rect with Size 128 gives uvRect 4 by 2,
        /// four repeats across and two down.
        /// </summary>
        internal float Size = 128f;
        private void OnEnable() => Fit();
        /// <summary>
        /// UVs are recomputed whenever the rect resizes, so the repeats track the size.
        /// </summary>
        private void OnRectTransformDimensionsChange() => Fit();
        private void Fit()
        {
            // Does nothing without a RawImage on the same object.
            if (!TryGetComponent(out RawImage image))
                return;
            // Each dimension is floored at 1 unit before dividing, so a collapsed rect still gets
            // a positive UV size.
            Rect rect = ((RectTransform)transform).rect;
            image.uvRect = new Rect(0f, 0f,
                                    Mathf.Max(1f, rect.width) / Size,
                                    Mathf.Max(1f, rect.height) / Size);
        }
    }
}
