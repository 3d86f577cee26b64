/*
 * Builds one round rewards button on the inventory's root canvas, docked to the left edge, and
 * keeps it in sync with the client's state. A Harmony postfix on InventoryGui.Awake calls Ensure.
 * Creation needs a parent canvas and the bundled sprite; if either is missing, nothing is built
 * and Ensure tries again on the next Awake. Tick decides visibility and drives the badge: "!" with
 * a pulsing glow while a presence token exists, otherwise the ready count. Clicking toggles
 * RewardsWindow; Ctrl-drag moves the button and saves its position to config, and Dispose tears
 * everything down.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewards;

/// <summary>The round button docked to the inventory. A badge shows ready collections.</summary>
[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class InventoryGui_Awake_AccessButton
{
    /// <summary>
    /// Runs after every InventoryGui.Awake, but Ensure only builds the button while _root is null.
    /// </summary>
    private static void Postfix(InventoryGui __instance) => RewardsAccessButton.Ensure(__instance);
}

internal static class RewardsAccessButton
{
    private const float IconSize = 64f;

    /// <summary>
    /// Non-null once Create succeeds; Ensure uses it as the built flag, and Dispose clears it so a
    /// later Awake can rebuild.
    /// </summary>
    private static GameObject _root;
    private static RectTransform _button;

    private static readonly Color NormalTint = Color.white;
    /// <summary>
    /// Button tint colours multiply the sprite: white leaves it as is, lower values darken it on
    /// hover and press.
    /// </summary>
    private static readonly Color HoverTint = new(0.68f, 0.68f, 0.68f);
    private static readonly Color PressedTint = new(0.45f, 0.45f, 0.45f);

    private const float BadgeSize = 20f;
    private static readonly Color BadgeGreen = new(0.30f, 0.78f, 0.50f);
    private static readonly Color BadgeAlert = new(0.86f, 0.33f, 0.16f);
    private static Image _glow;
    private static Image _badgeRing;
    private static RectTransform _badge;
    private static TMPro.TMP_Text _badgeText;
    /// <summary>
    /// Dispose does not reset this, so the creation warning is logged at most once per session.
    /// </summary>
    private static bool _warned;

    internal static RectTransform Button => _button;
    /// <summary>
    /// Shared by click and drag so the two never overlap: a Ctrl press can only drag, and a plain
    /// press can only toggle.
    /// </summary>
    internal static bool CtrlHeld => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);

    internal static void Ensure(InventoryGui gui)
    {
        if (_root != null) return;

        _root = Create(gui);
        if (_root == null && !_warned)
        {
            _warned = true;
            RewardsPlugin.Log.LogWarning("[Rewards] Could not create the rewards button.");
        }
    }

    private static GameObject Create(InventoryGui gui)
    {
        var canvas = gui.GetComponentInParent<Canvas>();
        var sprite = RewardsAssets.Optional("ico_rewards_menu");
        // Both checks come before any object is created, so a failed attempt leaves nothing
        // half-built in the scene.
        if (canvas == null || sprite == null) return null;

        // Does nothing if the art already exists. It must run before the badge uses
        // RewardsArt.Glow and Rounded.
        RewardsArt.Create();

        // The host stretches over the root canvas and gets its own Canvas and GraphicRaycaster so
        // the button can receive pointer events; overrideSorting false keeps the parent's sort
        // order.
        var host = RewardsKit.Stretch(RewardsKit.Rect(canvas.rootCanvas.transform, "RW_AccessButtonRoot"));
        var hostCanvas = host.gameObject.AddComponent<Canvas>();
        hostCanvas.overrideSorting = false;
        host.gameObject.AddComponent<GraphicRaycaster>();

        var rect = RewardsKit.Rect(host, "RW_AccessButton");
        // Anchored and pivoted at the left-middle, so anchoredPosition.x is the distance from the
        // left edge and y the offset from the vertical centre, matching the ranges in
        // RewardsAccessButtonDrag.Clamp.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(IconSize, IconSize);
        rect.anchoredPosition = RewardsPlugin.CE_ButtonPosition.Value;

        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;

        // The badge sits on the button's top-right corner, pulled 8 units inward on both axes.
        _badge = RewardsKit.Rect(rect, "Badge", new Vector2(BadgeSize, BadgeSize));
        _badge.anchorMin = _badge.anchorMax = new Vector2(1f, 1f);
        _badge.anchoredPosition = new Vector2(-8f, -8f);

        // The glow starts clear; Tick only colours it during an alert.
        _glow = RewardsKit.Image(_badge, "Glow", RewardsArt.Glow, Color.clear, new Vector2(40f, 40f));
        var shadow = RewardsKit.Image(_badge, "Shadow", RewardsArt.Rounded, new Color(0f, 0f, 0f, 0.6f), new Vector2(23f, 23f), new Vector2(0f, -1f));
        shadow.pixelsPerUnitMultiplier = 1.7f;

        // The 20-unit ring with a 16-unit dark body on top reads as a 2-unit coloured border,
        // whose colour Tick switches between green and alert.
        _badgeRing = RewardsKit.Image(_badge, "Ring", RewardsArt.Rounded, BadgeGreen, new Vector2(BadgeSize, BadgeSize));
        _badgeRing.pixelsPerUnitMultiplier = 2f;
        var body = RewardsKit.Image(_badge, "Body", RewardsArt.Rounded, new Color(0.07f, 0.055f, 0.04f), new Vector2(16f, 16f));
        body.pixelsPerUnitMultiplier = 2.5f;

        // The text box is 26 units wide, wider than the badge, so "99+" fits without wrapping.
        _badgeText = RewardsKit.Text(_badge, "Count", "", 11f, RewardsArt.Parchment, TMPro.TextAlignmentOptions.Center, new Vector2(26f, BadgeSize), new Vector2(0f, 0.5f));

        if (gui.m_containerName != null && gui.m_containerName.font != null)
            _badgeText.font = gui.m_containerName.font;
        _badgeText.fontStyle = TMPro.FontStyles.Bold;
        _badgeText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        // Hidden until Tick finds something to show.
        _badge.gameObject.SetActive(false);

        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = NormalTint;
        colors.selectedColor = NormalTint;
        colors.highlightedColor = HoverTint;
        colors.pressedColor = PressedTint;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        button.colors = colors;
        // Without navigation, keyboard or gamepad focus never lands on the button.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() =>
        {
            // A Ctrl-click is reserved for dragging, so releasing after a Ctrl drag does not
            // toggle the window.
            if (!CtrlHeld) RewardsWindow.Toggle();
        });

        rect.gameObject.AddComponent<RewardsAccessButtonDrag>();
        AddTooltip(gui, rect.gameObject);

        _button = rect;
        return host.gameObject;
    }

    private static void AddTooltip(InventoryGui gui, GameObject go)
    {
        // Searches inactive children too and borrows the first tooltip's prefab; without one, the
        // button gets no tooltip.
        var source = gui.GetComponentInChildren<UITooltip>(true);
        if (source == null || source.m_tooltipPrefab == null) return;

        var tooltip = go.AddComponent<UITooltip>();
        tooltip.m_tooltipPrefab = source.m_tooltipPrefab;
        tooltip.Set("", "$rw_title");
    }

    /// <summary>Shows the button while the player is connected and reflects readiness.</summary>
    internal static void Tick()
    {
        if (_root == null || _button == null) return;

        // The button shows only with a local player, a visible HUD and a connected client.
        bool shown = Player.m_localPlayer != null && !Hud.IsUserHidden() && RewardsClient.Connected;
        // Comparing before SetActive avoids calling it every frame.
        if (_button.gameObject.activeSelf != shown) _button.gameObject.SetActive(shown);
        if (!shown || _badge == null || _glow == null || _badgeRing == null || _badgeText == null) return;

        bool alert = RewardsClient.PresenceToken.HasValue;
        // An alert overrides the count: the badge shows "!" even if collections are ready.
        int count = alert ? 0 : RewardsClient.ReadyCount;
        bool badgeShown = alert || count > 0;
        if (_badge.gameObject.activeSelf != badgeShown) _badge.gameObject.SetActive(badgeShown);
        if (!badgeShown) return;

        // Example: count 5 gives "5" at size 11, count 42 gives "42" at size 10, and count 150
        // gives "99+" at size 8.
        string text = alert ? "!" : count > 99 ? "99+" : count.ToString();
        if (_badgeText.text != text) _badgeText.text = text;
        _badgeText.fontSize = text.Length > 2 ? 8f : text.Length > 1 ? 10f : 11f;

        _badgeRing.color = alert ? BadgeAlert : BadgeGreen;
        // pulse swings between 0 and 1 at 6 radians per unscaled second, about one cycle per 1.05
        // s, so it keeps animating when game time is scaled.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
        // During an alert the glow's alpha runs from 0.25 to 0.60 with the pulse.
        _glow.color = alert ? new Color(BadgeAlert.r, BadgeAlert.g, BadgeAlert.b, 0.25f + 0.35f * pulse) : Color.clear;
        // The badge scales between 1.0 and 1.08 only during an alert.
        _badge.localScale = Vector3.one * (alert ? 1f + 0.08f * pulse : 1f);
    }

    /// <summary>
    /// Called once at drag end; ApplyPosition reads the same config value back.
    /// </summary>
    internal static void SavePosition(Vector2 position) => RewardsPlugin.CE_ButtonPosition.Value = position;

    internal static void ApplyPosition()
    {
        if (_button != null) _button.anchoredPosition = RewardsPlugin.CE_ButtonPosition.Value;
    }

    internal static void Dispose()
    {
        // Destroying the host also removes the button and badge beneath it; the static references
        // are then cleared.
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _button = null;
        _glow = null;
        _badge = null;
        _badgeRing = null;
        _badgeText = null;
    }
}

/// <summary>Drags the rewards button while Ctrl is held.</summary>
public class RewardsAccessButtonDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private RectTransform _rect;
    private Canvas _canvas;
    private bool _dragging;

    private void Awake()
    {
        _rect = (RectTransform)transform;
        _canvas = GetComponentInParent<Canvas>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Decided once per drag: Ctrl must be held when the drag starts.
        _dragging = RewardsAccessButton.CtrlHeld;
        // Clearing pointerDrag releases the drag from this object; _dragging still guards OnDrag
        // and OnEndDrag.
        if (!_dragging) eventData.pointerDrag = null;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_dragging) return;
        float scale = _canvas != null ? _canvas.rootCanvas.scaleFactor : 1f;
        // The pointer delta is in screen pixels, so it is divided by the canvas scale to get
        // canvas units; at scale 2 a 10-pixel move is 5 units. The 0.01 floor avoids dividing by
        // zero.
        _rect.anchoredPosition = Clamp(_rect.anchoredPosition + eventData.delta / Mathf.Max(0.01f, scale));
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!_dragging) return;
        _dragging = false;
        RewardsAccessButton.SavePosition(_rect.anchoredPosition);
    }

    private Vector2 Clamp(Vector2 position)
    {
        if (_rect.parent is not RectTransform parentRect) return position;

        Vector2 parentSize = parentRect.rect.size;
        Vector2 size = _rect.rect.size;
        // With the left pivot and anchor, x can range from 0 to the parent width minus the button
        // width.
        float x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, parentSize.x - size.x));
        // y is kept symmetric about the middle; a 1080-tall parent and 64-tall button allow -508
        // to 508.
        float y = Mathf.Clamp(position.y, -parentSize.y * 0.5f + size.y * 0.5f,
            parentSize.y * 0.5f - size.y * 0.5f);
        return new Vector2(x, y);
    }
}
