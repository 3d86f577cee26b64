using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The presence prompt, a blocking modal shown while a presence check is pending.</summary>
namespace Rewards
{
    /// <summary>
    /// One static modal. Attaching again replaces the references to the last one.
    /// </summary>
    internal static class RewardsPresencePopup
    {
        const float Width = 560f, Height = 340f, ButtonWidth = 150f, ButtonHeight = 34f;

        /// <summary>The modal's root, a child of the card it was attached to.</summary>
        static RectTransform _root;
        static TMP_Text _title, _timer, _hint;
        static RewardsButton _button;
        // the prompt the button was last placed for
        static long? _shownToken;

        /// <summary>Builds the modal as a child of <paramref name="card"/>, hidden until a prompt is pending.</summary>
        internal static void Attach(RectTransform card)
        {
            RewardsKit.LoadFonts();

            RectTransform root = RewardsKit.Stretch(RewardsKit.Rect(card, "RW_Presence"), 0f);
            // dims the card behind it and takes its clicks while up
            Image backing = RewardsKit.Fill(root, "Blocker", RewardsArt.Panel, new Color(0f, 0f, 0f, 0.72f), 0f);
            // Unlike the other builder images, the blocker takes raycasts, so clicks never reach
            // the card underneath.
            backing.raycastTarget = true;

            RectTransform box = RewardsKit.Rect(root, "Box", new Vector2(Width, Height), new Vector2(0f, 30f));
            Image shadow = RewardsKit.Image(box, "Shadow", RewardsArt.Rounded, new Color(0f, 0f, 0f, 0.5f), Vector2.zero, Vector2.zero);
            // A -8 inset makes the shadow 8 units larger than the box on every side, then it is
            // dropped 3 units.
            RewardsKit.Stretch(shadow.rectTransform, -8f).anchoredPosition = new Vector2(0f, -3f);
            RewardsKit.Plaque(box, RewardsArt.Plate, RewardsArt.GoldDim);

            // The box is 340 tall. Title, timer and hint sit at 136, 100 and 70 above its centre.
            _title = RewardsKit.Text(box, "Title", RewardsText.L("$rw_presence"), 22f, RewardsArt.Gold, TextAlignmentOptions.Center, new Vector2(520f, 30f), new Vector2(0f, 136f));
            _title.fontStyle = FontStyles.Bold;

            _timer = RewardsKit.Text(box, "Timer", "", 30f, RewardsArt.Parchment, TextAlignmentOptions.Center, new Vector2(520f, 36f), new Vector2(0f, 100f));
            _timer.fontStyle = FontStyles.Bold;

            _hint = RewardsKit.Body(RewardsKit.Text(box, "Hint", RewardsText.L("$rw_presence_hint"), 14f, RewardsArt.Grey, TextAlignmentOptions.Center, new Vector2(520f, 22f), new Vector2(0f, 70f)));
            _button = RewardsButton.Create(box, RewardsText.L("$rw_presence_button"), ButtonWidth, ButtonHeight, RewardsClient.AnswerPresence, null);
            ((RectTransform)_button.transform).anchorMax = ((RectTransform)_button.transform).anchorMin = new Vector2(0.5f, 0.5f);
            _button.Label.fontSize = 13f;
            // no keyboard or pad navigation onto the button
            _button.Button.navigation = new Navigation { mode = Navigation.Mode.None };
            _button.Pulse = true;

            _root = root;
            // Clearing the token makes the first open Tick place the button.
            _shownToken = null;
            root.gameObject.SetActive(false);
        }

        /// <summary>Run once a frame: shows or hides the modal, places the button for a new prompt and updates the timer.</summary>
        internal static void Tick()
        {
            // Before Attach or after Dispose there is no modal, so this does nothing.
            if (!_root) return;
            bool open = RewardsClient.PresenceToken.HasValue;
            if (_root.gameObject.activeSelf != open) _root.gameObject.SetActive(open);
            if (!open) return;

            // Kept last among the card's children, so it draws over and blocks anything added to
            // the card later.
            _root.SetAsLastSibling();
            // a new prompt puts the button at a new random spot below the heading
            if (_shownToken != RewardsClient.PresenceToken)
            {
                _shownToken = RewardsClient.PresenceToken;
                // 280 - 75 - 24 = 181, so the button's x falls in ±181 and stays 24 units inside
                // each side. Its y range, -140 to 10, keeps it below the hint.
                const float halfW = Width / 2f - ButtonWidth / 2f - 24f;
                ((RectTransform)_button.transform).anchoredPosition = new Vector2(UnityEngine.Random.Range(-halfW, halfW), UnityEngine.Random.Range(-140f, 10f));
            }

            // The deadline is compared with realtimeSinceStartup, so it must be set on that same
            // clock, which ignores timeScale.
            float remaining = RewardsClient.PresenceDeadline - Time.realtimeSinceStartup;
            if (remaining > 0f)
            {
                // Rounding up shows 00:01 while any time remains, and 125.3 s shows 02:06. From
                // 100 minutes on, the minutes take three digits.
                int seconds = Mathf.CeilToInt(remaining);
                _timer.text = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
                _timer.color = RewardsArt.Parchment;
            }
            else
            {
                // Once the deadline passes the timer shows the paused text, and the modal stays up
                // while the token remains.
                _timer.text = RewardsText.L("$rw_presence_paused");
                _timer.color = RewardsArt.Warning;
            }
        }

        /// <summary>Drops the modal's references.</summary>
        internal static void Dispose() { _root = null; _shownToken = null; }
    }
}
