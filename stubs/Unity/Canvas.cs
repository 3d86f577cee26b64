// Stand-in for Unity's UnityEngine.Canvas/CanvasGroup (no renderer: they only hold their settings).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        float _scale = 1f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent is null || transform.parent.GetComponentInParent<Canvas>(true) is null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas p) c = p;
                return c;
            }
        }
        public float scaleFactor { get => isRootCanvas ? _scale : rootCanvas.scaleFactor; set { _scale = value; Engine.Resized(transform); } }
    }

    /// <summary>
    /// The group's settings are only stored here, whereas Unity applies them to all UI beneath the
    /// group.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
