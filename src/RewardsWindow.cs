/*
 * Runs the single rewards window from static state. Open builds the UI on first use and shows it,
 * and Close hides it. Tick runs every frame: it closes the window once the player or the
 * connection is gone, redraws when marked dirty and animates the trail. Server changes, scrolling
 * and selection only set _dirty, and Refresh then copies RewardsClient's levels and state into the
 * header texts, the trail, the detail panel and the claim button. _first and _follow decide which
 * six levels the trail shows.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Rewards;

internal static class RewardsWindow
{
    private const float CardWidth = 1180, CardHeight = 540;

    private static RewardsScreen _screen;
    private static TMP_Text _time, _level, _next, _cycle;
    private static RewardsButton _claim, _left, _right;
    private static RewardsTrail _trail;
    private static RewardsDetail _detail;
    /// <summary>
    /// _selected is -1 until a tile is chosen, and Refresh then falls back to Current; _first is
    /// the first level index on the trail.
    /// </summary>
    private static int _selected = -1, _first;
    private static int _closedFrame = -1;
    /// <summary>
    /// _follow lets Refresh place the window from progress until the player scrolls; _subscribed
    /// attaches the Changed handler once, and Dispose does not reset it.
    /// </summary>
    private static bool _follow = true, _dirty = true, _subscribed;

    /// <summary>
    /// A window in its closing transition counts as closed, so Toggle during that transition calls
    /// Open again.
    /// </summary>
    internal static bool IsOpen => _screen != null && _screen.Root && _screen.Root.activeSelf && !_screen.Closing;
    /// <summary>
    /// Lets callers tell within the same frame that the window was just closed.
    /// </summary>
    internal static bool ClosedThisFrame => _closedFrame == Time.frameCount;

    internal static void Toggle() { if (IsOpen) Close(); else Open(); }

    internal static void Open()
    {
        if (!RewardsClient.Connected) return;
        // Without a local character there is nothing to show.
        if (!Player.m_localPlayer) return;
        if (!_subscribed) { _subscribed = true; RewardsClient.Changed += () => _dirty = true; }
        // Rebuilds when the UI was never built or its root object has been destroyed.
        if (_screen == null || !_screen.Root) Build();
        if (_screen == null) return;
        _follow = true;
        // Each open goes back to following progress, with the current level selected.
        _selected = -1;
        _dirty = true;
        _screen.Root.SetActive(true);
        _screen.Show();
        Refresh();
    }

    internal static void Close()
    {
        if (!IsOpen) return;
        _closedFrame = Time.frameCount;
        _screen!.Hide();
    }

    private static void Build()
    {
        // Create may return null; the window then stays unbuilt and Open gives up.
        _screen = RewardsScreen.Create("RW_Window", RewardsText.L("$rw_subtitle"), Close);
        if (_screen == null) return;
        _screen.Decorate();
        RectTransform card = _screen.Card("Main", new(0.5f, 0.5f), new(CardWidth, CardHeight), new(0, -40));
        _time = RewardsKit.Body(RewardsKit.Text(card, "Time", "", 18, RewardsArt.Parchment,
            TextAlignmentOptions.MidlineLeft, new(380f, 30), new(-370, 232)));
        _level = RewardsKit.Text(card, "Level", "", 22, RewardsArt.Gold, TextAlignmentOptions.Center,
            new(360f, 30), new(0, 232));
        _level.fontStyle = FontStyles.Bold;
        _next = RewardsKit.Body(RewardsKit.Text(card, "Next", "", 18, RewardsArt.Parchment,
            TextAlignmentOptions.MidlineRight, new(380f, 30), new(370, 232)));
        _cycle = RewardsKit.Text(card, "Cycle", "", 14, RewardsArt.Grey, TextAlignmentOptions.Center,
            new(360, 22), new(0, 206));
        RewardsKit.Rule(card, 1060, RewardsArt.GoldDim, new(0, 190));

        _trail = new(card, new(0, 70), 940f, Select);

        _left = RewardsButton.Create(card, "<", 46f, 46f, () => Shift(-1));
        ((RectTransform)_left!.transform).anchoredPosition = new(-540, 70);
        _right = RewardsButton.Create(card, ">", 46f, 46f, () => Shift(1));
        ((RectTransform)_right!.transform).anchoredPosition = new(540, 70);

        _detail = new(card, new(0, -105), new(980, 170));

        _claim = RewardsButton.Create(card, RewardsText.L("$rw_claim"), 280f, 52f, RewardsClient.ClaimNext);
        ((RectTransform)_claim.transform).anchoredPosition = new(0, -228);
        RewardsPresencePopup.Attach(card);
    }

    /// <summary>
    /// Clamps the window start so that a full window of six levels always fits: with 20 levels the
    /// start ranges over 0..14, and Shift(1) from 14 stays at 14.
    /// </summary>
    private static void Shift(int delta)
    {
        int total = RewardsClient.Levels.Count;
        if (total == 0) return;
        _follow = false;
        _first = Mathf.Clamp(_first + delta, 0, Mathf.Max(0, total - RewardsTrail.Visible));
        RewardsAudio.Play("SkillTree_Tab", 0.08f);
        _dirty = true;
    }

    private static void Select(int index)
    {
        _selected = index;
        RewardsAudio.Play("SkillNode_Select", 0.08f);
        _dirty = true;
    }

    /// <summary>
    /// Index of the next level to claim, capped at the last level: with 12 levels and ClaimedLevel
    /// 12 it gives 11, and an empty list gives 0.
    /// </summary>
    internal static int Current
    {
        get
        {
            int total = RewardsClient.Levels.Count;
            return total == 0 ? 0 : Mathf.Min(RewardsClient.State.ClaimedLevel, total - 1);
        }
    }

    private static void Refresh()
    {
        if (_screen == null) return;
        _dirty = false;
        List<RewardLevel> levels = RewardsClient.Levels;
        PlayerRecord state = RewardsClient.State;
        int total = levels.Count;
        // While following, the start comes from RewardProgress.Window; in either case it is then
        // clamped, and last is at most five levels further on, inside the list, or -1 when the
        // list is empty.
        if (_follow) (_first, _) = RewardProgress.Window(Current, total, RewardsTrail.Visible);
        _first = Mathf.Clamp(_first, 0, Mathf.Max(0, total - RewardsTrail.Visible));
        int last = Mathf.Min(total - 1, _first + RewardsTrail.Visible - 1);
        if (_selected < 0 || _selected >= total) _selected = Current;

        _time.text = RewardsText.L("$rw_active_time", RewardsFormat.Time(state.ActiveMinutes));
        _level.text = total == 0 ? RewardsText.L("$rw_no_levels")
            : RewardsText.L("$rw_level_of", Mathf.Min(state.ClaimedLevel, total).ToString(), total.ToString());
        RewardLevel next = RewardsClient.Next;
        // Header status order: paused wins, then all levels done, then ready once enough active
        // minutes are banked, and otherwise the time still needed.
        if (RewardsClient.Paused)
            _next.text = "<color=" + RewardsArt.Hex(RewardsArt.Warning) + ">" + RewardsText.L("$rw_paused") + "</color>";
        else if (next == null)
            _next.text = RewardsText.L("$rw_all_done");
        else if (state.ActiveMinutes >= next.Minutes)
            _next.text = RewardsText.L("$rw_ready");
        else
            _next.text = RewardsText.L("$rw_next_in", RewardsFormat.Time(next.Minutes - state.ActiveMinutes));
        // The cycle line appears only after the first cycle.
        _cycle.text = state.Cycle > 1 ? RewardsText.L("$rw_cycle", state.Cycle.ToString()) : "";

        _trail.Show(levels, state, _first, last, _selected);
        _left!.Interactable = _first > 0;
        _right!.Interactable = last < total - 1;
        _detail!.Show(_selected >= 0 && _selected < total ? levels[_selected] : null, _selected, state);

        // When claiming is blocked, the reason from CanClaimNext becomes the text key, unless no
        // next level remains.
        bool claimable = RewardsClient.CanClaimNext(out string reason);
        _claim!.Interactable = claimable;
        _claim.Pulse = claimable;
        _claim.SetText(claimable && next != null ? RewardsText.L("$rw_claim_level", next.Number.ToString()) :
            RewardsText.L(next == null ? "$rw_all_done" : reason));
    }

    internal static void Tick()
    {
        if (!IsOpen) return;
        // Without a local player or a connection there is nothing left for the window to act upon.
        if (!Player.m_localPlayer || !RewardsClient.Connected)
        {
            Close();
            return;
        }
        if (_dirty) Refresh();
        _trail!.Animate();
        RewardsPresencePopup.Tick();
    }

    /// <summary>
    /// Destroys the UI so the next Open builds it again; the Changed subscription stays attached.
    /// </summary>
    internal static void Dispose()
    {
        if (_screen != null && _screen.Root) UnityEngine.Object.Destroy(_screen.Root);
        _screen = null;
        RewardsPresencePopup.Dispose();
    }
}
