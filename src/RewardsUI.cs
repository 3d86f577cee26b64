/*
 * Hooks the rewards window into the game through Harmony patches and holds small display helpers.
 * Hud.Update drives the per-frame ticks of the night art, buttons, screen, window and access
 * button. Hud.OnDestroy tears them down through RewardsUI.Dispose. While the window is open,
 * patches swallow ESC or joystick B in the menu, report text input as visible to hold player
 * movement input, and keep the cursor free. RewardsDetail builds a fixed eight-slot panel once and
 * fills it per selected level, and RewardsFormat turns minutes, item prefabs and boss keys into
 * text and icons.
 */
using HarmonyLib;
using UnityEngine;

namespace Rewards
{
    internal static class RewardsUI
    {
        internal static bool IsOpen { get { return RewardsWindow.IsOpen; } }

        /// <summary>
        /// Window and access button first, then the shared art they use.
        /// </summary>
        internal static void Dispose()
        {
            RewardsWindow.Dispose();
            RewardsAccessButton.Dispose();
            RewardsArt.Dispose();
        }
    }

    internal sealed class RewardsCanvasLayout : MonoBehaviour
    {
        /// <summary>
        /// Relays size changes to whoever assigns Changed; the no-op default lets the event fire
        /// before anything is assigned.
        /// </summary>
        internal System.Action Changed = () => { };
        private void OnRectTransformDimensionsChange() { Changed(); }
    }

    // Per-frame animation and window updates ride on Hud.Update.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class Hud_Update_RewardsTick
    {
        private static void Postfix()
        {
            RewardsArt.TickNight();
            RewardsButton.Tick();
            RewardsScreen.Tick();
            RewardsWindow.Tick();
            RewardsAccessButton.Tick();
        }
    }

    // Destroying Hud orphans the canvas; clear references.
    [HarmonyPatch(typeof(Hud), "OnDestroy")]
    internal static class Hud_OnDestroy_Rewards
    {
        private static void Prefix() { RewardsUI.Dispose(); }
    }

    // ESC must close the panel, not open the pause menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class Menu_Update_RewardsEscape
    {
        private static bool Prefix()
        {
            // Closing here and returning false skips Menu.Update for the frame, so the pause menu
            // doesn't open.
            if (RewardsUI.IsOpen && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")))
            {
                RewardsWindow.Close();
                return false;
            }
            // Also keep the menu shut in the frame the panel was closed.
            return !RewardsUI.IsOpen && !RewardsWindow.ClosedThisFrame;
        }
    }

    // TextInput.IsVisible() keeps Player.UpdateMovementInput in "input is open" mode while the window is open.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class TextInput_IsVisible_RewardsCapture
    {
        private static void Postfix(ref bool __result)
        {
            // Can only turn the result on, leaving a real text input's answer intact.
            __result = __result || RewardsUI.IsOpen;
        }
    }

    // Keep the cursor unlocked and visible while the window is open.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GameCamera_UpdateMouseCapture_Rewards
    {
        private static void Postfix()
        {
            if (!RewardsUI.IsOpen) return;
            // Runs after the camera's own capture logic, so it overrides the lock every frame.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    // Right column: selected level summary and its eight reward slots.
    internal sealed class RewardsDetail
    {
        /// <summary>
        /// The slot loops stop at this count, so items past the eighth are not shown.
        /// </summary>
        private const int Slots = 8;
        private readonly TMPro.TMP_Text _title, _info;
        private readonly UnityEngine.UI.Image[] _icons = new UnityEngine.UI.Image[Slots];
        private readonly TMPro.TMP_Text[] _amounts = new TMPro.TMP_Text[Slots];
        private readonly TMPro.TMP_Text[] _names = new TMPro.TMP_Text[Slots];
        private readonly RectTransform[] _slots = new RectTransform[Slots];

        internal RewardsDetail(RectTransform parent, Vector2 position, Vector2 size)
        {
            RectTransform panel = RewardsKit.Rect(parent, "Detail", size, position);
            RewardsKit.Plaque(panel, new Color(.05f, .04f, .035f, .9f), RewardsArt.GoldDim, true, 1f);
            // Title and info share one row, one aligned left and the other right.
            _title = RewardsKit.Text(panel, "Title", "", 19, RewardsArt.Gold, TMPro.TextAlignmentOptions.MidlineLeft,
                new Vector2(size.x - 20f * 2, 26), new Vector2(0, size.y / 2 - 24));
            _title.fontStyle = TMPro.FontStyles.Bold;
            _info = RewardsKit.Body(RewardsKit.Text(panel, "Info", "", 14, RewardsArt.Grey,
                TMPro.TextAlignmentOptions.MidlineRight, new Vector2(size.x - 20f * 2, 26), new Vector2(0, size.y / 2 - 24)));

            // Slot width after a 30-unit margin on each side: a 700-wide panel gives (700 - 60) /
            // 8 = 80, and slot 0 centers at -350 + 30 + 40 = -280.
            float cell = (size.x - 30f * 2) / Slots;
            for (int i = 0; i < Slots; i++)
            {
                float x = -size.x / 2 + 30 + cell * (i + .5f);
                RectTransform slot = RewardsKit.Rect(panel, "Slot", new Vector2(cell, 110), new Vector2(x, -16));
                // Optional slot art behind the item, with a dark panel as fallback.
                Sprite frame = RewardsAssets.Optional("va_slot");
                RewardsKit.Image(slot, "Frame", frame
                    ? frame : RewardsArt.Panel, frame ? Color.white : new Color(.10f, .08f, .06f, 1),
                    new Vector2(60, 60), new Vector2(0, 14));
                _icons[i] = RewardsKit.Image(slot, "Icon", null, Color.white, new Vector2(44, 44), new Vector2(0, 14));
                _icons[i].preserveAspect = true;
                _amounts[i] = RewardsKit.Text(slot, "Amount", "", 14, RewardsArt.Parchment,
                    TMPro.TextAlignmentOptions.BottomRight, new Vector2(56, 56), new Vector2(2, 12));
                _amounts[i].fontStyle = TMPro.FontStyles.Bold;
                _names[i] = RewardsKit.Body(RewardsKit.Text(slot, "Name", "", 12, RewardsArt.Parchment,
                    TMPro.TextAlignmentOptions.Top, new Vector2(cell - 6, 34), new Vector2(0, -36)));
                _slots[i] = slot;
            }
        }

        internal void Show(RewardLevel level, int index, PlayerRecord state)
        {
            // No level blanks both texts and hides every slot.
            if (level == null)
            {
                _title.text = "";
                _info.text = "";
                foreach (RectTransform slot in _slots) slot.gameObject.SetActive(false);
                return;
            }
            _title.text = RewardsText.L("$rw_level_short", level.Number.ToString()) + "  ·  " + RewardsFormat.Time(level.Minutes);
            // Levels below ClaimedLevel are claimed; for unclaimed ones a boss lock note replaces
            // this, with a check mark once the required key is held.
            string note = index < state.ClaimedLevel ? RewardsText.L("$rw_claimed") : "";
            if (index >= state.ClaimedLevel && RewardProgress.LockApplies(state, level))
                note = RewardsText.L("$rw_requires", RewardsFormat.BossName(level.RequiredKey))
                    + (RewardsBiomeLock.Has(level.RequiredKey) ? " ✓" : "");
            _info.text = note;
            for (int i = 0; i < Slots; i++)
            {
                // Slots beyond the level's item count are hidden.
                bool used = i < level.Items.Count;
                _slots[i].gameObject.SetActive(used);
                if (!used) continue;
                RewardItem item = level.Items[i];
                // Without ObjectDB or a matching prefab, the slot shows no icon and the raw prefab
                // name.
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.Prefab) : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                _icons[i].sprite = drop ? drop.m_itemData.GetIcon() : null;
                _icons[i].enabled = _icons[i].sprite != null;
                // An amount of 1 shows no number.
                _amounts[i].text = item.Amount > 1 ? item.Amount.ToString() : "";
                _names[i].text = drop ? RewardsText.L(drop.m_itemData.m_shared.m_name) : item.Prefab;
            }
        }
    }

    internal static class RewardsFormat
    {
        internal static string Time(int minutes)
        {
            // 45 gives "45min"; 125 gives "2h 05min".
            return minutes < 60 ? minutes + "min" : minutes / 60 + "h " + (minutes % 60).ToString("00") + "min";
        }

        internal static Sprite Icon(RewardLevel level)
        {
            // Uses the first item's icon; null when there are no items or no ObjectDB.
            if (level.Items.Count == 0 || !ObjectDB.instance) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(level.Items[0].Prefab);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.GetIcon() : null;
        }

        internal static string BossName(string key)
        {
            // Strips the 9-character "defeated_" prefix; "queen" maps to the seekerqueen token and
            // unknown keys come back stripped but untranslated.
            string t = key.StartsWith("defeated_") ? key.Substring(9) : key;
            switch (t.ToLowerInvariant())
            {
                case "eikthyr": return RewardsText.L("$enemy_eikthyr");
                case "gdking": return RewardsText.L("$enemy_gdking");
                case "bonemass": return RewardsText.L("$enemy_bonemass");
                case "dragon": return RewardsText.L("$enemy_dragon");
                case "goblinking": return RewardsText.L("$enemy_goblinking");
                case "queen": return RewardsText.L("$enemy_seekerqueen");
                case "fader": return RewardsText.L("$enemy_fader");
                default: return t;
            }
        }
    }
}
