// Stand-in for the Unity engine: just the members the plugin calls, so it runs here. Transform hierarchy and RectTransform layout math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        /// <summary>
        /// Scale is multiplied component by component up the parent chain and ignores rotation, so
        /// under a rotated, non-uniformly scaled parent this can differ from Unity's lossyScale,
        /// which is derived from the world matrix.
        /// </summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = m_localScale;
                Matrix4x4 inverse = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.Rotate(Quaternion.Inverse(m_localRotation)) * Matrix4x4.Translate(-localPosition);
                return m_parent != null ? inverse * m_parent.worldToLocalMatrix : inverse;
            }
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public int childCount => m_children.Count;
        public Transform GetChild(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException in this stub, where Unity
            // throws a UnityException with this message.
            if (index < 0 || index >= m_children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_children[index];
        }
        /// <summary>
        /// The enumerator walks a snapshot of the children, so reparenting or destroying children
        /// inside a foreach still visits every original child; Unity's enumerator reads the live
        /// child list by index and skips entries that shift.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.m_children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// A transform without a parent always reports index 0 here, and SetSiblingIndex leaves it
        /// alone, while Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to itself or its child."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Transform old = m_parent;
            old?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                localScale = parent != null ? Divide(ws, parent.lossyScale) : ws;
                position = wp;
            }
            m_go.SendMessageToBehaviours("OnTransformParentChanged");
            old?.m_go.SendMessageToBehaviours("OnTransformChildrenChanged");
            parent?.m_go.SendMessageToBehaviours("OnTransformChildrenChanged");
            m_go.RefreshTree();
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        internal virtual void CopyLocal(Transform src)
        {
            m_localPosition = src.m_localPosition;
            m_localRotation = src.m_localRotation;
            m_localScale = src.m_localScale;
        }
    }

    // Unity's layout model: the pivot sits at anchoredPosition from the anchor reference point inside the parent's rect;
    // the rect's size is the anchors' span of the parent plus sizeDelta.
    public sealed class RectTransform : Transform
    {

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);
        float m_z;

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return p.position + Vector2.Scale(p.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 xy = AnchorReference + m_anchoredPosition; return new Vector3(xy.x, xy.y, m_z); }
            set { m_anchoredPosition = (Vector2)value - AnchorReference; m_z = value.z; }
        }

        /// <summary>
        /// A null or short array throws in this stub; Unity logs an error and returns without
        /// filling it.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (!(src is RectTransform r)) return;
            m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot;
            m_anchoredPosition = r.m_anchoredPosition; m_sizeDelta = r.m_sizeDelta; m_z = r.m_z;
        }
    }

#pragma warning disable SYSLIB0050 // the engine's own notion of serialized fields is what cloning copies
    // Instantiate: copies a GameObject tree with its components; references inside the tree point to the copies.
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)Create(original.GetType());
                CopyFields(original, copy, map, 0);
                copy.NewIdentity();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject root = Build(src, null, map);
            root.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map, 0);
            Transform t = root.m_transform;
            t.SetParent(parent, false);
            if (worldPositionStays)
            {
                t.rotation = src.m_transform.rotation;
                t.localScale = parent != null ? Transform.Divide(src.m_transform.lossyScale, parent.lossyScale) : src.m_transform.lossyScale;
                t.position = src.m_transform.position;
            }
            root.m_activeSelf = src.m_activeSelf;
            root.RefreshTree();
            return map[original];
        }

        // The root stays inactive until the whole tree and its fields are in place, so no lifecycle runs midway.
        static GameObject Build(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            Transform t = src.m_transform is RectTransform ? new RectTransform() : new Transform();
            var go = new GameObject(src.name, t) { hideFlags = src.hideFlags };
            go.m_activeSelf = parent != null && src.m_activeSelf;
            t.CopyLocal(src.m_transform);
            map[src] = go;
            map[src.m_transform] = t;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var copy = (Component)Create(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.m_transform.m_children) Build(child.m_go, t, map);
            return go;
        }

        static object Create(Type type)
        {
            if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            object o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            (o as Object)?.NewIdentity();
            return o;
        }

        // Copies what the engine would serialize: plain values, object references (remapped), arrays, lists and
        // [Serializable] classes of the project. Readonly, [NonSerialized], delegate and other fields keep the new object's own values.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            // Private fields are copied unless they are NonSerialized or readonly, whereas Unity's
            // Instantiate copies private fields only when they carry SerializeField and leaves the
            // rest at the new object's defaults.
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if ((f.Attributes & (System.Reflection.FieldAttributes.NotSerialized | System.Reflection.FieldAttributes.InitOnly)) == 0 && TryCopy(f.GetValue(src), map, depth, out object value))
                        f.SetValue(dst, value);
        }

        static bool TryCopy(object v, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { copy = map.TryGetValue(o, out Object mapped) ? mapped : o; return true; }
            if (v is Delegate || depth > 6) return false;
            Type type = v.GetType();
            if (v is Array array)
            {
                var a = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, depth + 1, out object e)) a.SetValue(e, i);
                copy = a;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v)
                    list.Add(TryCopy(item, map, depth + 1, out object e) ? e : null);
                copy = list;
                return true;
            }
            if ((type.Attributes & System.Reflection.TypeAttributes.Serializable) == 0 || type.Assembly == typeof(object).Assembly) return false;
            copy = Create(type);
            CopyFields(v, copy, map, depth + 1);
            return true;
        }
    }
}
