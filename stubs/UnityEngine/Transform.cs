// A stand-in for the Unity engine: the hierarchy (Transform) and the UI's rectangles (RectTransform).
// Positions are held as set; a RectTransform keeps its anchors, pivot, position and size consistent
// with its corner offsets as the engine defines them. Nothing is laid out or drawn.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Vector3 _localScale = Vector3.one;
        private Quaternion _localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value); }
        }

        public int childCount => _children.Count;

        /// <summary>The parent's position plus the local one (the UI neither scales nor turns positions here).</summary>
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.position + _localPosition; }
            set { _localPosition = _parent == null ? value : value - _parent.position; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            _localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent) || IsDestroyed)
            {
                return;
            }
            for (Transform ancestor = parent; ancestor != null; ancestor = ancestor._parent)
            {
                if (ReferenceEquals(ancestor, this))
                {
                    Debug.LogError("Cannot make '" + name + "' a child of its own descendant.");
                    return;
                }
            }
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            if (_parent != null)
            {
                _parent._children.Remove(this);
            }
            else
            {
                World.RemoveRoot(gameObject);
            }
            _parent = parent;
            if (parent != null)
            {
                parent._children.Add(this);
            }
            else
            {
                World.AddRoot(gameObject);
            }
            // For a RectTransform this keeps only the plain position in this stub.
            // anchoredPosition and sizeDelta are left as they were, so the rectangle is placed
            // anew against the new parent's anchors. Unity instead recomputes them to keep the
            // rectangle where it was on screen.
            if (worldPositionStays)
            {
                position = world;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (isActive != wasActive)
            {
                World.ActiveChanged(gameObject, isActive);
            }
        }

        public Transform GetChild(int index) => _children[index];

        /// <summary>A child by name, or a path of names separated by '/'; inactive children count.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>Moves this to the end of its parent's children (or of the roots), where it is drawn last, on top.</summary>
        public void SetAsLastSibling()
        {
            if (_parent == null)
            {
                World.MoveRootToEnd(gameObject);
                return;
            }
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();

        internal IReadOnlyList<Transform> Children => _children;

        internal void RemoveChild(Transform child) => _children.Remove(child);

        /// <summary>Takes the place of another transform of the same object (a RectTransform replacing the plain one).</summary>
        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            _children = old._children;
            old._children = new List<Transform>();
            foreach (Transform child in _children)
            {
                child._parent = this;
            }
            if (_parent != null)
            {
                _parent._children[_parent._children.IndexOf(old)] = this;
            }
            _localPosition = old._localPosition;
            _localScale = old._localScale;
            _localRotation = old._localRotation;
        }

        /// <summary>
        /// The first match on this object (always searched), then depth-first on its descendants that
        /// are active in the hierarchy (all of them with includeInactive).
        /// </summary>
        internal T FindInChildren<T>(bool includeInactive)
        {
            // In this stub the object's own component is found even when the object is inactive
            // and includeInactive is false. Unity's GetComponentInChildren finds nothing in that
            // case, because it only looks at active objects.
            T found = gameObject.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in _children)
            {
                found = child.FindInDescendants<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        private T FindInDescendants<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return default;
            }
            return FindInChildren<T>(includeInactive);
        }

        internal T[] FindAllInChildren<T>(bool includeInactive)
        {
            // This stub also gathers the object's own components whether or not the object is
            // active. Unity's GetComponentsInChildren without includeInactive leaves out an
            // inactive object, including the one it is called on.
            List<T> found = new List<T>(gameObject.GetComponents<T>());
            foreach (Transform child in _children)
            {
                child.CollectInDescendants(found, includeInactive);
            }
            return found.ToArray();
        }

        private void CollectInDescendants<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in _children)
            {
                child.CollectInDescendants(found, includeInactive);
            }
        }

        internal T FindInParent<T>(bool includeInactive)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    T found = current.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition
        {
            get { return _anchoredPosition; }
            set { _anchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { _sizeDelta = value; }
        }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return _anchoredPosition - Vector2.Scale(_sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in its own space (around the pivot), from the parent's size and the anchors.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                Canvas canvas = gameObject.GetComponent<Canvas>();
                if (canvas != null && !(parent is RectTransform))
                {
                    return canvas.CanvasSize;
                }
                if (!(parent is RectTransform parentRect))
                {
                    return _sizeDelta;
                }
                return Vector2.Scale(parentRect.Size, anchorMax - anchorMin) + _sizeDelta;
            }
        }

        /// <summary>The rectangle's lower-left corner and size in its root's units, the root's corner at (0, 0).</summary>
        internal Rect RectInRoot
        {
            get
            {
                if (!(parent is RectTransform parentRect) || gameObject.GetComponent<Canvas>() is Canvas canvas && canvas.isRootCanvas)
                {
                    Vector2 rootSize = Size;
                    return new Rect(0f, 0f, rootSize.x, rootSize.y);
                }
                Rect outer = parentRect.RectInRoot;
                Vector2 min = outer.position + Vector2.Scale(outer.size, anchorMin) + offsetMin;
                Vector2 max = outer.position + Vector2.Scale(outer.size, anchorMax) + offsetMax;
                return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Whether a screen point falls inside the rectangle, placed through its anchors up to its canvas.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            Canvas canvas = rect.GetComponentInParent<Canvas>(true);
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            // The camera is ignored here, and no rotation or scale of the transforms counts, only
            // the root canvas's scale factor. Unity instead maps the rectangle's world corners to
            // the screen through the camera.
            return rect.RectInRoot.Contains(screenPoint / scale);
        }
    }
}
