// Stand-in for Unity's uGUI (UnityEngine.UI), UnityEngine.EventSystems and UnityEngine.Events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
        public GameObject? pointerDrag { get; set; }
    }

    public class UIBehaviour : MonoBehaviour { }

    /// <summary>Stand-in-only pointer: what the event system sends for a click or a drag on an object.</summary>
    public static class PointerInput
    {
        // Unity's ExecuteEvents: the first object from target upward with a handler; every enabled handler there runs.
        static GameObject? Handler<T>(GameObject? target)
        {
            for (var t = target ? target!.transform : null; t is not null; t = t.parent)
                foreach (var c in t.gameObject._comps)
                    if (c is T && c is Behaviour { isActiveAndEnabled: true }) return t.gameObject;
            return null;
        }
        static void Execute<T>(GameObject? go, Action<T> send)
        {
            if (!go) return;
            foreach (var c in go!._comps.ToArray())
                if (c is T h && c is Behaviour { isActiveAndEnabled: true }) send(h);
        }
        // A CanvasGroup with blocksRaycasts off hides its subtree from the pointer.
        static bool Reachable(GameObject target)
        {
            // The climb never stops at a CanvasGroup with ignoreParentGroups set, whereas Unity's
            // graphic raycast stops looking further up at such a group.
            for (var t = target.transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<CanvasGroup>() is CanvasGroup { enabled: true, blocksRaycasts: false }) return false;
            return true;
        }
        /// <summary>
        /// Unlike Unity, the target needs no Graphic with raycastTarget on and no GraphicRaycaster
        /// to be hit, and only OnPointerClick is sent, with no pointer enter, down or up before it.
        /// </summary>
        public static bool Click(GameObject target)
        {
            if (!target || !target.activeInHierarchy || !Reachable(target)) return false;
            var go = Handler<IPointerClickHandler>(target);
            if (go is null) return false;
            var data = new PointerEventData { button = PointerEventData.InputButton.Left };
            Execute<IPointerClickHandler>(go, h => h.OnPointerClick(data));
            return true;
        }
        /// <summary>
        /// Unity sends OnBeginDrag only once the pointer passes the drag threshold and spreads the
        /// drag over frames; here begin, drag and end run at once with one delta, and no
        /// OnInitializePotentialDrag or OnDrop is sent.
        /// </summary>
        public static bool Drag(GameObject target, Vector2 delta)
        {
            if (!target || !target.activeInHierarchy || !Reachable(target)) return false;
            var data = new PointerEventData { button = PointerEventData.InputButton.Left, delta = delta, pointerDrag = Handler<IDragHandler>(target) };
            if (data.pointerDrag is null) return false;
            Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
            Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
            Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite? sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture? texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class GraphicRaycaster : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new()
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), colorMultiplier = 1, fadeDuration = .1f,
        };
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Graphic? targetGraphic { get; set; }
        // Unity's IsInteractable: its own flag and every CanvasGroup above it.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            // As in Reachable, ignoreParentGroups is not honoured here: Unity stops the climb at
            // such a group, while this loop lets every ancestor group count.
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<CanvasGroup>() is CanvasGroup { enabled: true, interactable: false }) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }
}
