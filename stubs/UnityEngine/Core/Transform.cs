// Stand-in for the Unity engine: Transform and RectTransform, a real hierarchy composed through the parents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform() { }

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? lr : parentValue.rotation * lr;
            set => lr = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue == null ? ls : Vector3.Scale(parentValue.lossyScale, ls);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => parentValue == null ? Matrix4x4.TRS(localPosition, lr, ls) : parentValue.localToWorldMatrix * Matrix4x4.TRS(localPosition, lr, ls);

        public Vector3 TransformPoint(Vector3 p) { var v = localPosition + lr * Vector3.Scale(ls, p); return parentValue == null ? v : parentValue.TransformPoint(v); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue != null) p = parentValue.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (p - localPosition), ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        public void Translate(Vector3 translation, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? TransformDirection(translation) : translation;
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Rotate(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), relativeTo);
        void Rotate(Quaternion q, Space relativeTo) { if (relativeTo == Space.Self) lr = lr * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentValue)) return;
            for (var a = p; a != null; a = a.parentValue) if (ReferenceEquals(a, this)) { Debug.LogError("Cannot parent a transform to its own child"); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) { rotation = wr; localScale = p == null ? ws : Div(ws, p.lossyScale); position = wp; }
            EngineHost.Sync(go);
        }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string name)
        {
            var t = this;
            foreach (var part in name.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public Transform FindChild(string name) => Find(name);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null, true); }
        List<Transform> Siblings => parentValue?.children;
        /// <summary>
        /// A root transform always reports 0 here, where Unity gives its position among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            // Reordering a root transform does nothing in this stub, unlike Unity, which moves it
            // among the scene's root objects.
            if (s == null) return;
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Clone support: local values only (the hierarchy is rebuilt by Instantiate).
        internal virtual void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; }

        // AddComponent<RectTransform> swaps the plain Transform for a RectTransform in place.
        internal void ReplaceWith(Transform n)
        {
            n.go = go; go.components[0] = n;
            n.lr = lr; n.ls = ls;
            n.parentValue = parentValue;
            n.localPosition = lp;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(this)] = n;
            foreach (var c in children) c.parentValue = n;
            n.children.AddRange(children);
            children.Clear(); parentValue = null; destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 amin = new Vector2(.5f, .5f), amax = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f), size = new Vector2(100, 100), anchored;
        internal RectTransform() { }

        public Vector2 anchorMin { get => amin; set => amin = value; }
        public Vector2 anchorMax { get => amax; set => amax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchored.x, anchored.y, lp.z); set { anchored = new Vector2(value.x, value.y); lp.z = value.z; } }
        Rect ParentRect => parentValue is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (amax.x - amin.x) + size.x, h = pr.height * (amax.y - amin.y) + size.y;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }
        Vector2 AnchorRef
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * (amin.x + (amax.x - amin.x) * piv.x), pr.y + pr.height * (amin.y + (amax.y - amin.y) * piv.y));
            }
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorRef; return new Vector3(a.x + anchored.x, a.y + anchored.y, lp.z); }
            set { var a = AnchorRef; anchored = new Vector2(value.x - a.x, value.y - a.y); lp.z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => new Vector2(anchored.x - size.x * piv.x, anchored.y - size.y * piv.y);
            set
            {
                var o = value - offsetMin;
                size -= o;
                anchored += new Vector2(o.x * (1 - piv.x), o.y * (1 - piv.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchored.x + size.x * (1 - piv.x), anchored.y + size.y * (1 - piv.y));
            set
            {
                var o = value - offsetMax;
                size += o;
                anchored += new Vector2(o.x * piv.x, o.y * piv.y);
            }
        }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { amin = r.amin; amax = r.amax; piv = r.piv; size = r.size; anchored = r.anchored; }
        }
    }
}
