/*
 * Stand-in for the Unity engine (UnityEngine), which can't be had here: objects, components,
 * transforms and a frame step. Messages such as Awake and Update are found by name, as in Unity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public HideFlags hideFlags;

        // A null or destroyed object reads as false.
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // There are no scene loads here.
        public static void DontDestroyOnLoad(Object target) { }

        // At once, with a GameObject's children and components; behaviours get OnDisable first.
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.gameObject.activeSelf) b.Send("OnDisable");
                    Behaviour.live.Remove(b);
                }
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        // The transform is a RectTransform when one is asked for, else a Transform.
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        // A behaviour gets Awake and then, on an active object, OnEnable.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            if (component is Behaviour b)
            {
                Behaviour.live.Add(b);
                b.Send("Awake");
                if (activeSelf) b.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // Runs OnEnable or OnDisable on this object's behaviours when the state changes.
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (var b in components.OfType<Behaviour>()) b.Send(value ? "OnEnable" : "OnDisable");
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        // The live behaviours in creation order.
        internal static readonly List<Behaviour> live = new List<Behaviour>();

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Canvas : Behaviour { }
    public class Material : Object { }

    public class Transform : Component
    {
        public readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;

        // Nothing here has a world placement.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        // Finds a descendant by a path such as "Panel/Label", or returns null.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var name in path.Split('/')) t = t?.children.FirstOrDefault(c => c.gameObject.name == name);
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        // The stand-in's own frame step: advances the clock by delta and calls Update on every live
        // behaviour of an active object, in creation order, as the engine's player loop does.
        public static void Step(float delta)
        {
            deltaTime = delta;
            time += delta;
            foreach (var b in Behaviour.live.ToArray())
                if (b && b.gameObject.activeSelf) b.Send("Update");
        }
    }

    public static class Resources
    {
        // The live behaviours of type T, hidden ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Behaviour.live.OfType<T>().ToArray();
    }

    public static class Application
    {
        // Follows the OS UI culture.
        public static SystemLanguage systemLanguage =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? SystemLanguage.French
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? SystemLanguage.English : SystemLanguage.Unknown;
    }

    public enum SystemLanguage { English, French, Unknown }
    public enum HideFlags { None, HideAndDontSave = 61 }
}
