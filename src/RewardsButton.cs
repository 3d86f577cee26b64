/*
 * A code-built UI button whose own hover, press, disabled and pulse painting replaces Unity's
 * Selectable transition. Create stacks its visual layers, either around an optional sliced plaque
 * sprite or as a layered leather fallback, and wires the caller's click plus a click sound.
 * Pointer events and property setters call Paint, which computes target colors, glow, scale and
 * plaque sprite. Paint then either snaps to those targets or registers the button in a static set.
 * Tick, called once per frame, eases every registered button toward its targets and drops each one
 * once it has settled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewards
{
    internal sealed class RewardsButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Rate handed to RewardsKit.Ease each frame to get the interpolation step.
        /// </summary>
        private const float Rate = 18;
        /// <summary>
        /// Seconds the light sweep takes to cross the button.
        /// </summary>
        private const float SweepTime = .55f;
        /// <summary>
        /// Buttons still animating, shared by all instances and drained by Tick.
        /// </summary>
        private static readonly HashSet<RewardsButton> Moving = new();
        internal UnityEngine.UI.Button Button;
        internal UnityEngine.UI.Image Border;
        internal UnityEngine.UI.Image Glow;
        internal TMP_Text Label;
        internal Color Accent = RewardsArt.Gold;
        private Image _plate;
        private bool _hover, _pressed, _pulse;
        /// <summary>
        /// Targets computed by Paint and eased toward by Apply.
        /// </summary>
        private Color _border, _label, _glow;
        private float _width;
        /// <summary>
        /// Animated hover/press scale and its target; the final localScale multiplies it by _base.
        /// </summary>
        private float _scale = 1f, _scaleTarget = 1f;
        /// <summary>
        /// Start time of the running sweep, or -1 when none is running.
        /// </summary>
        private float _sweepStart = -1;
        private Image _sweep;
        private float _base = 1f;
        /// <summary>
        /// Rescales at once, keeping the current animated scale.
        /// </summary>
        internal float BaseScale { set { _base = value; transform.localScale = Vector3.one * _scale * _base; } }

        internal static RewardsButton Create(Transform parent, string text, float width, float height,
            UnityEngine.Events.UnityAction click, Color? accent = null)
        {
            RectTransform rt = RewardsKit.Rect(parent, "Button");
            rt.sizeDelta = new Vector2(width, height);
            RewardsKit.Layout(rt, height, width);
            RewardsButton c = rt.gameObject.AddComponent<RewardsButton>();
            c.Accent = accent ?? RewardsArt.Gold;
            Sprite plaque = RewardsAssets.Optional("va_button");
            Image body;
            if (plaque)
            {
                body = RewardsKit.Fill(rt, "Body", null, Color.clear, border: 0f);
                // Ratio of button height to sprite height, inverted into the multiplier so the
                // slice borders grow by the same ratio: a 40-high sprite on a 48-high button gives
                // px 1.2 and a multiplier of about 0.83.
                float px = height / plaque.rect.height;
                c._plate = RewardsKit.Image(rt, "Plate", plaque, Color.white,
                    new Vector2(width, height), Vector2.zero);
                c._plate.type = Image.Type.Sliced;
                c._plate.pixelsPerUnitMultiplier = 1 / px;
                c.Glow = RewardsKit.Fill(rt, "Ember", RewardsArt.InnerShadow, Color.clear, border: 3);
                c.Glow.pixelsPerUnitMultiplier = 2;
                RewardsArt.Night(rt);
                c.Border = RewardsKit.Fill(rt, "Border", RewardsArt.FrameInner, c.Accent, border: 0);
                // The plaque path shows state through sprite swaps, so the accent border stays
                // hidden.
                c.Border.enabled = false;
            }
            else
            {
                body = RewardsKit.Fill(rt, "Body", RewardsArt.Panel, new Color(.115f, .088f, .062f, 1), border: 0);
                // A leather tile carries the grain; one dim bevel at each edge turns it into a relief.
                RewardsKit.Surface(rt, "va_tile_leather", new Color(.62f, .56f, .50f, 1f), 2, 220,
                    new Color(1, .88f, .7f, .06f));
                RewardsKit.Fill(rt, "Sheen", RewardsArt.Sheen, new Color(1, .9f, .7f, .10f), border: 2);
                c.Glow = RewardsKit.Fill(rt, "Ember", RewardsArt.InnerShadow, Color.clear, border: 1);
                c.Glow.pixelsPerUnitMultiplier = 2;
                RewardsKit.Fill(rt, "Inner", RewardsArt.InnerShadow, new Color(0, 0, 0, .55f), border: 0)
                    .pixelsPerUnitMultiplier = 2;
                RectTransform hi = RewardsKit.Image(rt, "Bevel", RewardsArt.Fade,
                    new Color(1, .92f, .78f, .22f), new Vector2(width - 12, 1), Vector2.zero).rectTransform;
                hi.anchorMax = hi.anchorMin = new Vector2(.5f, 1);
                hi.anchoredPosition = new Vector2(0, -3);
                RectTransform lo = RewardsKit.Image(rt, "Bevel", RewardsArt.Fade,
                    new Color(0, 0, 0, .6f), new Vector2(width - 12, 1), Vector2.zero).rectTransform;
                lo.anchorMax = lo.anchorMin = new Vector2(.5f, 0);
                lo.anchoredPosition = new Vector2(0, 3);
                RewardsArt.Night(rt);
                RewardsKit.Fill(rt, "Frame", RewardsArt.Frame, RewardsArt.Iron, border: 0);
                c.Border = RewardsKit.Fill(rt, "Border", RewardsArt.FrameInner, c.Accent, border: 0);
            }
            // The body receives pointer events; on the plaque path it is fully transparent.
            body.raycastTarget = true;
            // Masks the tilted sweep to the button, inset 3 on the plaque path.
            RectTransform clip = RewardsKit.Stretch(RewardsKit.Rect(rt, "Clip"), plaque ? 3 : 0);
            clip.gameObject.AddComponent<RectMask2D>();
            c._width = width;
            // Parked 40 units past the left edge, the same point Apply lerps the sweep from.
            c._sweep = RewardsKit.Image(clip, "Sweep", RewardsArt.Fade, Color.clear, new Vector2(38, height * 2.4f),
                new Vector2(-width / 2 - 40, 0));
            c._sweep.rectTransform.localRotation = Quaternion.Euler(0, 0, -18);
            c.Label = RewardsKit.Text(rt, "Label", text.ToUpperInvariant(), 17, c.Accent,
                TextAlignmentOptions.Center);
            RewardsKit.Stretch(c.Label.rectTransform, 2);
            c.Label.characterSpacing = 3;
            c.Label.fontStyle = FontStyles.Bold;
            c.Label.textWrappingMode = TextWrappingModes.NoWrap;
            c.Button = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            c.Button.targetGraphic = body;
            // The built-in transition is replaced by the own hover/press/disabled painting.
            c.Button.transition = UnityEngine.UI.Selectable.Transition.None;
            c.Button.onClick.AddListener(click);
            // Added after the caller's listener, so the sound plays after its handler.
            c.Button.onClick.AddListener(() => RewardsAudio.Play("SkillTree_Click"));
            // Snapped so the button shows its resting look from the first frame.
            c.Paint(true);
            return c;
        }

        internal bool Interactable
        {
            get { return Button.interactable; }
            // Repaints only on an actual change.
            set { if (Button.interactable != value) { Button.interactable = value; Paint(); } }
        }

        // Resting glow for the one action a level is asking for. Hover still takes over.
        internal bool Pulse
        {
            set { if (_pulse != value) { _pulse = value; Paint(); } }
        }

        internal void SetText(string text)
        {
            text = text.ToUpperInvariant();
            if (Label.text != text) Label.text = text;
        }

        /// <summary>
        /// Sets targets for the current state: hover on an interactable button lightens the accent
        /// 35% toward white with glow alpha 0.5 and scale 1.03, adding a press darkens it 30%
        /// toward black with alpha 0.3 and scale 0.97, and disabled uses the locked color.
        /// </summary>
        private void Paint(bool snap = false)
        {
            // Hover counts only while interactable.
            bool on = Button && Button.interactable, lit = on && _hover;
            Color art = !on ? RewardsArt.Locked
                : lit ? (_pressed ? Color.Lerp(Accent, Color.black, .3f) : Color.Lerp(Accent, Color.white, .35f))
                : Accent;
            _border = art;
            // Disabled labels are grey at 70% alpha.
            _label = on ? art : RewardsArt.Grey * new Color(1, 1, 1, .7f);
            _glow = new Color(Accent.r, Accent.g, Accent.b, lit ? (_pressed ? .30f : .50f) : 0);
            _scaleTarget = lit ? (_pressed ? .97f : 1.03f) : 1f;
            if (_plate)
                _plate.sprite = RewardsAssets.Optional(!on ? "va_button_disabled"
                    : lit && _pressed ? "va_button_pressed" : lit ? "va_button_hover" : "va_button") ?? _plate.sprite;
            // Snaps when asked, when there is no Hud (Tick runs from Hud.Update, so nothing would
            // animate), or while the component is inactive.
            if (snap || !Hud.instance || !isActiveAndEnabled) { Apply(1); Moving.Remove(this); }
            else Moving.Add(this);
        }

        /// <summary>
        /// Moves shown values a fraction step toward the targets and returns true once everything
        /// has settled.
        /// </summary>
        private bool Apply(float step)
        {
            float t = Time.unscaledTime;
            bool pulsing = _pulse && Button && Button.interactable && !_hover;
            // The pulse glow swings between alpha 0.10 and 0.32 and is written directly instead of
            // eased.
            Color glow = pulsing ? new Color(Accent.r, Accent.g, Accent.b,
                .10f + .22f * (.5f + .5f * Mathf.Sin(t * 3.2f))) : _glow;
            Border.color = Color.Lerp(Border.color, _border, step);
            Label.color = Color.Lerp(Label.color, _label, step);
            Glow.color = pulsing ? glow : Color.Lerp(Glow.color, glow, step);
            // Hover swell and press recoil.
            _scale = Mathf.Lerp(_scale, _scaleTarget, step);
            // Finishes the last 0.001 so the exact equality in the return can hold.
            if (Mathf.Abs(_scale - _scaleTarget) < .001f) _scale = _scaleTarget;
            transform.localScale = Vector3.one * _scale * _base;
            bool sweeping = false;
            if (_sweepStart >= 0)
            {
                float f = (t - _sweepStart) / SweepTime;
                // A snap (step 1) ends any sweep at once.
                sweeping = f < 1 && step < 1;
                // Quadratic ease-out: halfway through the time, f 0.5, the sweep is already 0.75
                // of the way across.
                float eased = 1 - Mathf.Pow(1 - Mathf.Clamp01(f), 2);
                _sweep.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Lerp(-_width / 2 - 40, _width / 2 + 40, eased), 0);
                // Alpha follows a sine hump that peaks at 0.24 midway and is 0 at both ends.
                _sweep.color = new Color(1, .93f, .8f,
                    sweeping ? .24f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(f)) : 0);
                if (!sweeping) _sweepStart = -1;
            }
            // A pulsing button never reports settled, so it stays in Moving.
            return !pulsing && !sweeping && _scale == _scaleTarget
                && Close(Border.color, _border) && Close(Label.color, _label) && Close(Glow.color, glow);
        }

        private static bool Close(Color a, Color b)
        {
            // Sums the four channel differences; under 0.004 counts as equal.
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < .004f;
        }

        internal static void Tick()
        {
            if (Moving.Count == 0) return;
            float step = RewardsKit.Ease(Rate);
            // Drops destroyed buttons and settled ones; a settled button gets one more Apply(1) so
            // it lands exactly on its targets.
            Moving.RemoveWhere(b => !b || !b.Border || (b.Apply(step) && b.Apply(1)));
        }

        public void OnPointerEnter(PointerEventData data)
        {
            _hover = true;
            // Sweep plays on the transition into hover, not on click.
            if (Button && Button.interactable) _sweepStart = Time.unscaledTime;
            Paint();
        }

        public void OnPointerExit(PointerEventData data) { _hover = false; _pressed = false; Paint(); }
        public void OnPointerDown(PointerEventData data)
        {
            // Only the left mouse button presses.
            if (data.button != PointerEventData.InputButton.Left) return;
            _pressed = true; Paint();
        }
        public void OnPointerUp(PointerEventData data) { _pressed = false; Paint(); }

        private void OnDisable()
        {
            _hover = false; _pressed = false;
            // Clears hover and press and snaps to the resting look; the Border check skips this
            // when the layers were never assigned.
            if (Border) Paint(true);
        }

        private void OnEnable()
        {
            // Paint while disabled removed the button from Moving, so a pulsing button
            // re-registers on enable.
            if (_pulse && Border) Paint();
        }

        /// <summary>
        /// Removes the destroyed button from the shared set.
        /// </summary>
        private void OnDestroy() { Moving.Remove(this); }
    }
}
