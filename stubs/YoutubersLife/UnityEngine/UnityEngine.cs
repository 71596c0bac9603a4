// Stand-in for the engine's UnityEngine.dll (the engine is not on this machine): only the types the
// game stand-in and the fixes use, with plain behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Max(int a, int b) { return a > b ? a : b; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public static class Input
    {
        /// <summary>
        /// Settable here so a caller can place the pointer; in Unity this property is read-only and
        /// reports the real mouse.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
    }

    public class Object { }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject() : this(false) { }

        public GameObject(bool rect)
        {
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            return component;
        }

        /// <summary>
        /// Only stores the flag; in Unity it also calls OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal Component Find(Type type)
        {
            return components.Find(type.IsInstanceOfType);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        // The first component of the type on this object or one of its parents.
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.Find(type);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it cancels the pending Invoke calls of that method
        /// name.
        /// </summary>
        public void CancelInvoke(string methodName) { }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class RectTransform : Transform
    {
        // Screen rectangle of the element.
        public float x, y, width, height;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        // Screen offset of the camera's view.
        public Vector2 offset;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.Find(typeof(Canvas)) as Canvas;
                    if (c != null)
                        root = c;
                }
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // Unity projects the point through the camera onto the rectangle's plane; this stub
            // only shifts the point by the camera's offset and tests the stored rectangle, edges
            // included.
            float px = screenPoint.x - (cam == null ? 0 : cam.offset.x);
            float py = screenPoint.y - (cam == null ? 0 : cam.offset.y);
            return px >= rect.x && px <= rect.x + rect.width && py >= rect.y && py <= rect.y + rect.height;
        }
    }
}

namespace UnityEngine.UI
{
    public class Dropdown : MonoBehaviour
    {
        public List<string> options = new List<string>();
        private int current;
        public int changes;

        public int value
        {
            get { return current; }
            set { current = value; changes++; }
        }

        public void SetValueWithoutNotify(int input) { current = input; }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
        }

        public void AddOptions(List<string> added) { options.AddRange(added); }
    }
}
