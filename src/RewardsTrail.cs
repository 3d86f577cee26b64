/*
 * Draws a horizontal progress track with six clickable level tiles spread evenly across it, and
 * keeps both in step with reward progress. The constructor builds the layered track, the fill with
 * its glowing tip and moving shine, and then one Marker per slot; a click on a tile passes its
 * level index to the select callback. Show maps a window of consecutive levels onto the slots,
 * colours each tile by its state and sets the fill target. Animate runs every frame: it eases the
 * drawn fill toward that target and drives the pulsing glows, sharing _shown, _target and _flash
 * with Show.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Rewards;

internal sealed class RewardsTrail
{
    /// <summary>
    /// Number of tile slots; Progress and the marker layout split the track into Visible - 1 equal
    /// gaps, so each gap is a fifth of the width.
    /// </summary>
    internal const int Visible = 6;

    /// <summary>
    /// UI handles for one slot plus the level bound to it; Index stays -1 while the slot is hidden,
    /// and Ready makes Animate pulse its glow.
    /// </summary>
    private sealed class Marker
    {
        internal RectTransform Root;
        internal Image Glow, Frame, Body, Icon;
        internal TMP_Text Label, Number;
        internal int Index = -1;
        internal bool Ready;
    }

    private readonly float _width;
    private const float Height = 20f;
    private readonly RectTransform _fill;
    private readonly RectTransform _tip;
    private readonly RectTransform _shine;
    private readonly Image _tipGlow;
    private readonly Marker[] _markers = new Marker[Visible];
    /// <summary>
    /// _shown is the fill fraction currently drawn and _target is the one Show computed; _flash is
    /// a 0..1 boost to the tip glow that Animate lets decay.
    /// </summary>
    private float _shown, _target;
    private float _flash;
    /// <summary>
    /// Previous window start and active minutes, so Show can tell scrolling apart from real
    /// progress; -1 means Show has not run yet.
    /// </summary>
    private int _lastFirst = -1, _lastMinutes = -1;

    internal RewardsTrail(RectTransform parent, Vector2 position, float width, Action<int> select)
    {
        _width = width;
        RectTransform trail = RewardsKit.Rect(parent, "Trail", new(width, 140), position);

        // Track behind the tiles: dark case, inner shade, gold fill.
        RectTransform track = RewardsKit.Rect(trail, "Track", new(width, Height), Vector2.zero);
        RewardsKit.Fill(track, "Shadow", RewardsArt.Rounded, new(0, 0, 0, 0.55f), -5f)
            .pixelsPerUnitMultiplier = 2f;
        RewardsKit.Fill(track, "Back", RewardsArt.Panel, new(0.04f, 0.035f, 0.03f, 0.92f), 0f)
            .pixelsPerUnitMultiplier = 2f;
        RewardsKit.Fill(track, "InnerShade", RewardsArt.InnerShadow, new(0, 0, 0, 0.7f)).pixelsPerUnitMultiplier = 4f;
        RectTransform inner = RewardsKit.Stretch(RewardsKit.Rect(track, "Inner"), 3f);
        // Clips the fill, the ticks and the shine to the inset area inside the frame.
        inner.gameObject.AddComponent<RectMask2D>();
        // Graduation ticks along the track.
        for (int tick = 1; tick < Height; tick++)
        {
            // Height doubles as the tick count here: ticks 1 to 19 sit at anchors 0.05, 0.10 ...
            // 0.95, each a full-height stretch one pixel wide.
            RectTransform t = RewardsKit.Image(inner, "Tick", null, new(1f, 0.85f, 0.5f, 0.10f)).rectTransform;
            t.anchorMin = new(tick / Height, 0f); t.anchorMax = new(tick / Height, 1f);
            t.sizeDelta = new(1, 0);
        }
        Image fill = RewardsKit.Fill(inner, "Fill", RewardsArt.Rounded, RewardsArt.Gold);
        fill.pixelsPerUnitMultiplier = 5f;
        _fill = fill.rectTransform;
        // The fill width is driven only by anchorMax.x; it starts at zero, and Animate sets it to
        // _shown.
        _fill.anchorMax = new(0, 1);
        RewardsKit.Fill(fill.transform, "Ember", RewardsArt.Fade, new(1, 0.55f, 0.15f, 0.35f));
        RewardsKit.Fill(fill.transform, "Sheen", RewardsArt.Sheen, new(1, 1, 1, 0.45f));
        _shine = RewardsKit.Image(inner, "Shine", RewardsArt.Fade, new(1, 1, 1, 0.5f), new(70, 40)).rectTransform;
        _shine.anchorMin = _shine.anchorMax = new(0f, 0.5f);
        _tip = RewardsKit.Rect(inner, "Tip", new(10, 10));
        _tip.anchorMin = _tip.anchorMax = new(0f, 0.5f);
        _tipGlow = RewardsKit.Image(_tip, "Glow", RewardsArt.Glow,
            new(RewardsArt.Gold.r, RewardsArt.Gold.g, RewardsArt.Gold.b, 0.6f), new(46, 46));
        RewardsKit.Image(_tip, "Spark", RewardsArt.Diamond,
            new(1, 0.95f, 0.8f, 0.95f), new(8, 8));
        RewardsKit.Fill(track, "Frame", RewardsArt.Frame, RewardsArt.Iron).pixelsPerUnitMultiplier = 2f;
        RewardsKit.Fill(track, "Border", RewardsArt.FrameInner, RewardsArt.GoldDim).pixelsPerUnitMultiplier = 2f;

        for (int i = 0; i < Visible; i++)
        {
            Marker m = new();
            // Spreads slot centres from the left end to the right end of the track; with width
            // 940, slot 0 sits at -470, slot 2 at -94 and slot 5 at 470, the same fractions
            // Progress uses.
            float x = -width / 2 + width * i / (Visible - 1);
            m.Root = RewardsKit.Rect(trail, "Marker", new(80, 130), new(x, 0));
            m.Glow = RewardsKit.Image(m.Root, "Glow", RewardsArt.Glow, Color.clear, new(70, 70));
            m.Frame = RewardsKit.Image(m.Root, "Frame", RewardsArt.Diamond, RewardsArt.Iron, new(30, 30));
            m.Body = RewardsKit.Image(m.Root, "Body", RewardsArt.Diamond, new(0.08f, 0.06f, 0.045f, 1), new(22, 22));
            m.Icon = RewardsKit.Image(m.Root, "Icon", null, Color.white, new(42, 42), new(0, 46));
            m.Icon.preserveAspect = true;
            m.Number = RewardsKit.Text(m.Root, "Number", "", 13, RewardsArt.Parchment,
                TextAlignmentOptions.Center, new(120, Height), new(0, -26));
            m.Number.fontStyle = FontStyles.Bold;
            m.Label = RewardsKit.Body(RewardsKit.Text(m.Root, "Label", "", 12, RewardsArt.Grey,
                TextAlignmentOptions.Center, new(140, 34), new(0, -50)));
            // Clickable area + hover feedback.
            Image hover = RewardsKit.Image(m.Root, "Hit", null, new(0, 0, 0, 0), new(80, 130));
            hover.raycastTarget = true;
            RewardsPointer pointer = hover.gameObject.AddComponent<RewardsPointer>();
            pointer.Enter = () => m.Root.localScale = Vector3.one * 1.08f;
            pointer.Exit = () => m.Root.localScale = Vector3.one;
            // A hidden slot keeps Index -1, so a click on it is ignored.
            pointer.Click = () => { if (m.Index >= 0) select(m.Index); };
            _markers[i] = m;
        }
    }

    internal void Show(List<RewardLevel> levels, PlayerRecord state, int first, int last, int selected)
    {
        // Levels whose index is below unlocked count as reached in the colouring below.
        int unlocked = RewardProgress.Unlocked(state, levels);
        for (int slot = 0; slot < Visible; slot++)
        {
            Marker m = _markers[slot];
            int level = first + slot;
            // Slots past last or past the end of the list are hidden, so with fewer than six
            // levels the trailing tiles stay off.
            bool shown = level <= last && level < levels.Count;
            m.Root.gameObject.SetActive(shown);
            m.Index = shown ? level : -1;
            if (!shown) continue;
            RewardLevel r = levels[level];
            bool claimed = level < state.ClaimedLevel;
            // A level that requires a boss stays locked until that boss has been defeated.
            bool bossLocked = !claimed && RewardProgress.LockApplies(state, r)
                && !RewardsBiomeLock.Has(r.RequiredKey);
            // Only the next unclaimed level can be ready: it must equal ClaimedLevel, lie below
            // the unlocked count and not be waiting on a boss.
            bool ready = !claimed && level < unlocked && level == state.ClaimedLevel && !bossLocked;
            bool reached = level < unlocked;
            m.Ready = ready;
            // Selection outranks reached for the frame colour; the body colour goes claimed first,
            // then ready, then boss-locked, then dark.
            m.Frame.color = level == selected ? RewardsArt.Parchment : reached ? RewardsArt.Gold : RewardsArt.Iron;
            m.Body.color = claimed ? RewardsArt.GoldDim :
                ready ? RewardsArt.Gold : bossLocked ? RewardsArt.Warning * new Color(0.6f, 0.6f, 0.6f) :
                new Color(0.08f, 0.06f, 0.045f, 1f);

            m.Icon.sprite = RewardsFormat.Icon(r);
            m.Icon.enabled = m.Icon.sprite != null;
            m.Icon.color = claimed ? new(1, 1, 1, 0.35f) : bossLocked ? new(0.45f, 0.45f, 0.45f, 0.9f) : Color.white;
            m.Number.text = RewardsText.L("$rw_level_short", r.Number.ToString());
            m.Number.color = ready ? RewardsArt.Gold : RewardsArt.Parchment;
            string time = RewardsFormat.Time(r.Minutes);
            // Claimed tiles add a claimed note under the time, while boss-locked tiles add the
            // required boss name in the warning colour instead.
            if (claimed) time = time + "\n" + RewardsText.L("$rw_claimed");
            else if (bossLocked)
                time += "\n<color=" + RewardsArt.Hex(RewardsArt.Warning) + ">" +
                        RewardsFormat.BossName(r.RequiredKey) + "</color>";
            m.Label.text = time;
        }
        // On the first Show _lastFirst is -1, so the fill snaps into place instead of growing from
        // zero; a flash plays only when active minutes rose since an earlier Show of the same
        // window.
        _target = Progress(levels, state, first, last);
        if (first != _lastFirst) _shown = _target;                  // window moved: snap, do not glide
        else if (state.ActiveMinutes > _lastMinutes && _lastMinutes >= 0) _flash = 1f;
        _lastFirst = first; _lastMinutes = state.ActiveMinutes;
    }

    /// <summary>
    /// Measures progress toward the first level in the window that is not yet full, where each
    /// level's fill covers the gap leading up to its tile. Example: with first 10, levels 10 and 11
    /// full and level 12 at 0.5, the result is (12-10-1+0.5)*0.2 = 0.3, halfway between slots 1 and
    /// 2. An incomplete first level gives 0, and a fully complete window gives (span-1)*0.2, the
    /// position of the last visible tile.
    /// </summary>
    private static float Progress(List<RewardLevel> levels, PlayerRecord state, int first, int last)
    {
        int span = last - first + 1;
        // A window of one tile, or of none when the list is empty and last is -1, has no gap to
        // fill, so the bar is simply full or empty.
        if (span <= 1) return levels.Count > 0 && RewardProgress.Fill(state, levels, first) >= 1f ? 1 : 0;
        // Every tile is exactly one fifth of the track, whatever its level takes.
        float spacing = 1f / (Visible - 1);
        for (int level = first; level <= last; level++)
        {
            float fill = RewardProgress.Fill(state, levels, level);
            if (fill >= 1f) continue;
            return level == first ? 0f : (level - first - 1 + fill) * spacing;
        }
        return (span - 1) * spacing;
    }

    internal void Animate()
    {
        // Unscaled time keeps the bar moving while the game's time scale is changed. The glide
        // speed below is 2.5 times the remaining gap per second, never under 0.15: a gap of 0.4
        // starts at 1.0 per second and slows as it closes.
        float dt = Time.unscaledDeltaTime, t = Time.unscaledTime;
        // The fill glides toward its target while the tip follows its edge.
        _shown = Mathf.MoveTowards(_shown, _target, dt * Mathf.Max(0.15f, Mathf.Abs(_target - _shown) * 2.5f));
        _fill.anchorMax = new(_shown, 1);
        _tip.anchorMin = _tip.anchorMax = new(_shown, 0.5f);
        // The tip hides when the bar is essentially empty or full, where there is no moving edge
        // to mark.
        _tip.gameObject.SetActive(_shown is > 0.005f and < 0.999f);
        // A flash fades out in about 0.83 seconds; the tip glow alpha swings between 0.1 and 0.6
        // with the sine, plus up to 0.4 just after a flash.
        _flash = Mathf.Max(0f, _flash - dt * 1.2f);
        _tipGlow.color = new(RewardsArt.Gold.r, RewardsArt.Gold.g, RewardsArt.Gold.b,
            0.35f + 0.25f * Mathf.Sin(t * 3f) + 0.4f * _flash);
        // Light sweeps the determinate bar now and then.
        float sweep = (t % 3f) / 3f;
        // Every 3 seconds the shine runs from -0.1 to 1.1 of the fill, scaled by _shown, so it
        // travels only over the filled part and slightly past its ends.
        _shine.anchorMin = _shine.anchorMax = new(Mathf.Lerp(-0.1f, 1.1f, sweep) * Mathf.Max(0.001f, _shown), 0.5f);
        _shine.gameObject.SetActive(_shown > 0.02f);
        // Only bound tiles are updated: ready ones pulse between alpha 0.3 and 0.65, and every
        // other tile has its glow cleared.
        foreach (Marker m in _markers) if (m.Index >= 0)
            m.Glow.color = m.Ready ? new(RewardsArt.Gold.r, RewardsArt.Gold.g, RewardsArt.Gold.b,
                0.3f + 0.35f * (0.5f + 0.5f * Mathf.Sin(t * 4f))) : Color.clear;
    }
}
