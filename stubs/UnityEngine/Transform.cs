// Stand-in for the engine's UnityEngine.Transform: parent/children and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and place in the tree of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Quaternion m_localRotation = Quaternion.identity;

        internal Transform()
        {
        }

        /// <summary>The parent (null for a root); setting keeps the world pose.</summary>
        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        /// <summary>The topmost transform of this tree.</summary>
        public Transform root => m_parent is null ? this : m_parent.root;

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// Enumerates a copy of the child list, so reparenting children inside a foreach visits
        /// every original child; Unity's enumerator reads childCount and GetChild live by index, so
        /// moving children out during the loop skips some of them there.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// <summary>Moves this transform under <paramref name="p"/> (or to the root of its scene when null).</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            CheckAlive();
            if (ReferenceEquals(p, m_parent))
            {
                return;
            }
            for (Transform t = p; !(t is null); t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot make a transform a child of itself or its children.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            GameObject go = m_gameObject;
            SceneManagement.SceneData scene = root.m_gameObject.m_scene;
            if (!(m_parent is null))
            {
                RemoveRef(m_parent.m_children, this);
            }
            m_parent = p;
            go.m_scene = p is null ? scene : null;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(pos, rot);
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            go.RefreshTree();
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Index among the parent's children (or among the scene's roots).</summary>
        public int GetSiblingIndex()
        {
            return m_parent is null ? SceneManagement.SceneManager.RootsOf(m_gameObject.m_scene).IndexOf(m_gameObject) : m_parent.m_children.IndexOf(this);
        }

        /// <summary>A child by name or "a/b" path (inactive children included).</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.Find(c => c.m_gameObject.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }

        // ---- pose ----

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.normalized;
        }

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>World scale (product of the local scales).</summary>
        public Vector3 lossyScale => m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        /// <summary>Local point to world point.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + m_localRotation * Vector3.Scale(localScale, p);
            return m_parent is null ? local : m_parent.TransformPoint(local);
        }

        /// <summary>World point to local point.</summary>
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent is null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_localRotation) * (inParent - localPosition);
            Vector3 s = localScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
    }
}
