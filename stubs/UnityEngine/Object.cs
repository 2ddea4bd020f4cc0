// A stand-in for the Unity engine: the base of its objects and the assets the game declares. As in
// the engine, a destroyed object compares equal to null; Destroy takes effect at the end of the frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        internal bool IsDestroyed;
        private string _name = string.Empty;

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left);
            bool rightNull = IsNull(right);
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.IsDestroyed;

        /// <summary>Destroys the object at the end of the current frame (or of the next one when called between frames).</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                World.QueueDestroy(obj);
            }
        }

        /// <summary>There is one scene and it is never unloaded, so every object already outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>The first live component of type T on an active object, in hierarchy order.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (T found in World.FindAll<T>(false))
            {
                return found;
            }
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return new List<T>(World.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include)).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
