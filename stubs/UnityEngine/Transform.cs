// Stand-in for the Unity engine: Transform and RectTransform (hierarchy and local/world placement).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        internal Transform() { }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => parentT == null ? lp : parentT.TransformPoint(lp); set => lp = parentT == null ? value : parentT.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentT == null ? lr : parentT.rotation * lr; set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) { var v = lp + lr * Vector3.Scale(ls, p); return parentT == null ? v : parentT.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p) { if (parentT != null) p = parentT.InverseTransformPoint(p); return Div(Quaternion.Inverse(lr) * (p - lp), ls); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        /// <summary>
        /// This is internal in the stub, while Unity's Transform.InverseTransformVector is public.
        /// </summary>
        internal Vector3 InverseTransformVector(Vector3 v) { if (parentT != null) v = parentT.InverseTransformVector(v); return Div(Quaternion.Inverse(lr) * v, ls); }
        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x != 0 ? a.x / s.x : 0, s.y != 0 ? a.y / s.y : 0, s.z != 0 ? a.z / s.z : 0);

        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) { var q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var a = p; a != null; a = a.parentT) if (a == this) return;
            if (p == parentT) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p; p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; localScale = p == null ? ws : Div(ws, p.lossyScale); }
            if (wasActive != go.activeInHierarchy) foreach (var t in SelfAndDescendants()) if (t.go.active) StandIn.Engine.ActiveChanged(t.go, !wasActive);
        }
        // A path of child names separated by '/'.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (c.go.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        internal IEnumerable<Transform> SelfAndDescendants() { yield return this; foreach (var c in children.ToArray()) foreach (var d in c.SelfAndDescendants()) yield return d; }
        internal IEnumerable<Transform> SelfAndAncestors() { for (var t = this; t != null; t = t.parentT) yield return t; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot = new Vector2(.5f, .5f), sizeDelta = new Vector2(100, 100);
        // Corners in world space, clockwise from bottom-left, from the local rect (anchors are not modelled).
        public void GetWorldCorners(Vector3[] corners)
        {
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(x0, y0, 0)); corners[1] = TransformPoint(new Vector3(x0, y1, 0));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0)); corners[3] = TransformPoint(new Vector3(x1, y0, 0));
        }
    }
}
