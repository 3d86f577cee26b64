// Stand-in for Unity's UnityEngine.Transform/RectTransform (hierarchy and rect layout, no renderer).
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform? _parent;
        internal readonly List<Transform> _kids = new();
        Vector3 _scale = Vector3.one;
        Quaternion _rot = Quaternion.identity;
        internal Vector3 _pos;
        public virtual Vector3 localPosition { get => _pos; set => _pos = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value; }
        public Transform? parent => _parent;
        public IEnumerator GetEnumerator() => _kids.ToArray().GetEnumerator();
        public Vector3 lossyScale => _parent is null ? _scale : Vector3.Scale(_parent.lossyScale, _scale);
        public Quaternion rotation
        {
            get => _parent is null ? _rot : _parent.rotation * _rot;
            set => _rot = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent is null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale, v = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                localPosition = new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
            }
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        internal virtual void CopyFrom(Transform o)
        {
            _pos = o._pos; _scale = o._scale; _rot = o._rot; _parent = o._parent;
            _kids.AddRange(o._kids);
            foreach (var k in _kids) k._parent = this;
            if (_parent is not null) _parent._kids[_parent._kids.IndexOf(o)] = this;
            o._dead = true;
        }
        public void SetParent(Transform? p, bool worldPositionStays = true)
        {
            if (p == _parent || _dead) return;
            for (var a = p; a is not null; a = a._parent) if (a == this) return; // no cycles
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            _parent?._kids.Remove(this);
            _parent = p;
            p?._kids.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                _scale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                position = pos;
            }
            Engine.Activation(this, was);
            Engine.Resized(this);
        }
        void Move(bool first)
        {
            if (_parent is null) return;
            var k = _parent._kids;
            k.Remove(this);
            k.Insert(first ? 0 : k.Count, this);
        }
        public void SetAsFirstSibling() => Move(true);
        public void SetAsLastSibling() => Move(false);
    }

    public class RectTransform : Transform
    {
        Vector2 _aMin = new(.5f, .5f), _aMax = new(.5f, .5f), _pivot = new(.5f, .5f), _size = new(100, 100), _pos2;
        internal Vector2 _last = new(100, 100);
        Vector2 Set(ref Vector2 f, Vector2 v) { f = v; Engine.Resized(this); return v; }
        public Vector2 anchorMin { get => _aMin; set => Set(ref _aMin, value); }
        public Vector2 anchorMax { get => _aMax; set => Set(ref _aMax, value); }
        public Vector2 pivot { get => _pivot; set => Set(ref _pivot, value); }
        public Vector2 sizeDelta { get => _size; set => Set(ref _size, value); }
        public Vector2 anchoredPosition { get => _pos2; set => _pos2 = value; }
        public Vector2 offsetMin
        {
            get => _pos2 - Vector2.Scale(_size, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _pos2 += Vector2.Scale(d, Vector2.one - _pivot);
                sizeDelta = _size - d;
            }
        }
        public Vector2 offsetMax
        {
            get => _pos2 + Vector2.Scale(_size, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _pos2 += Vector2.Scale(d, _pivot);
                sizeDelta = _size + d;
            }
        }
        // The screen: a root canvas fills it (divided by its scale factor); so does anything without a rect parent.
        internal static Rect Screen(float scale) => new Rect(-960f / scale, -540f / scale, 1920f / scale, 1080f / scale);
        Rect ParentRect => _parent is RectTransform p ? p.rect : Screen(1f);
        public Rect rect
        {
            get
            {
                // A root canvas here always spans a fixed 1920 by 1080 area divided by its scale
                // factor, while Unity sizes a screen-space root canvas from the real screen.
                if (_go is not null && GetComponent<Canvas>() is Canvas c && c.isRootCanvas) return Screen(c.scaleFactor);
                Rect p = ParentRect;
                Vector2 s = Vector2.Scale(p.size, _aMax - _aMin) + _size;
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }
        // Unity's localPosition of a rect: the parent's anchor reference point plus anchoredPosition.
        Vector2 AnchorRef
        {
            get
            {
                Rect p = ParentRect;
                Vector2 a = _aMin + Vector2.Scale(_aMax - _aMin, _pivot);
                return p.min + Vector2.Scale(p.size, a);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 v = AnchorRef + _pos2; return new Vector3(v.x, v.y, _pos.z); }
            set { _pos2 = (Vector2)value - AnchorRef; _pos.z = value.z; }
        }
        internal override void CopyFrom(Transform o) { base.CopyFrom(o); localPosition = o._pos; _last = rect.size; }
    }
}
