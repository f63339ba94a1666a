/*
 * Stand-in for the Unity engine (UnityEngine and UnityEngine.Rendering), which runs only inside
 * the game. A plain object model with only what src/ and the game stand-in call: game objects,
 * components and transforms with the engine's lifecycle (Awake, Update, OnDestroy, destroyed
 * objects comparing equal to null), the vector maths, materials, textures, sprites, the Resources
 * table and a frame loop that the host's part runs. It draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        internal bool destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public static GameObject Instantiate(GameObject original)
        {
            return Instantiate(original, null);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = CopyTree(original, parent);
            Wake(copy);
            return copy;
        }

        // Copies the component's game object and returns the copy's matching component.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Component
        {
            int index = original.gameObject.components.IndexOf(original);
            GameObject copy = CopyTree(original.gameObject, null);
            copy.transform.SetPositionAndRotation(position, rotation);
            Wake(copy);
            return (T)copy.components[index];
        }

        // Copies a game object with its components and children. Nothing wakes until the whole
        // copy exists.
        static GameObject CopyTree(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, unlike Unity, which adds "(Clone)" to the name
            // of an instantiated object.
            var copy = new GameObject(original.name);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
            }
            foreach (Component component in original.components)
            {
                if (component is Transform)
                {
                    continue;
                }
                // This is a shallow copy: fields that point at objects inside the original tree
                // still point at the original's objects, unlike Unity, which points such
                // references at their counterparts in the copy.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            for (int i = 0; i < original.transform.childCount; i++)
            {
                CopyTree(original.transform.GetChild(i).gameObject, copy.transform);
            }
            return copy;
        }

        static void Wake(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.Wake();
            }
        }

        // Destroys at once, not at the end of the frame as the engine does.
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                DestroyTree(gameObject);
                return;
            }
            if (obj is Component component && !(component is Transform))
            {
                component.gameObject.components.Remove(component);
                DestroyComponent(component);
                return;
            }
            // A Transform passed here is marked destroyed while its game object lives on, unlike
            // Unity, which refuses to destroy a Transform and logs an error.
            obj.destroyed = true;
        }

        static void DestroyTree(GameObject gameObject)
        {
            Transform transform = gameObject.transform;
            while (transform.childCount > 0)
            {
                Transform child = transform.GetChild(0);
                child.SetParent(null, false);
                DestroyTree(child.gameObject);
            }
            foreach (Component component in gameObject.components.ToArray())
            {
                DestroyComponent(component);
            }
            gameObject.destroyed = true;
        }

        static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Remove(behaviour);
                behaviour.Call("OnDestroy");
            }
            component.destroyed = true;
        }

        // No scene is ever unloaded here.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here,
        /// unlike Unity, whose Equals treats a destroyed object as equal to null just as == does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Set on the root of an asset that Resources serves: nothing under it wakes.
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && !transform.root.gameObject.isAsset)
            {
                behaviour.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        // This object's components first, then each child's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, since this stub has no inactive objects; Unity leaves
            // inactive objects out when it is false.
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject gameObject, List<T> found)
        {
            foreach (Component component in gameObject.components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                Collect(gameObject.transform.GetChild(i).gameObject, found);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public sealed class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // World poses leave scale out: every scale the project uses is one.
        public Vector3 position
        {
            get { return _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition; }
            set { localPosition = _parent is null ? value : _parent.rotation.Inverse() * (value - _parent.position); }
        }

        public Quaternion rotation
        {
            get { return _parent is null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent is null ? value : _parent.rotation.Inverse() * value; }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        internal Transform root
        {
            get { return _parent is null ? this : _parent.root; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (_parent is not null)
            {
                _parent._children.Remove(this);
            }
            _parent = parent;
            if (parent is not null)
            {
                parent._children.Add(this);
            }
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // The woken behaviours that are not destroyed yet, in the order they woke.
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal void Wake()
        {
            Live.Add(this);
            Call("Awake");
        }

        // Calls the engine message the most derived class declares, private or not.
        internal void Call(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    // With DoNotWrapExceptions, an exception from Awake, Update or OnDestroy
                    // reaches the caller and stops the rest of the frame or destruction, unlike
                    // Unity, which logs it and goes on with the other behaviours.
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake is called on the new instance, unlike Unity, which calls Awake on a
            // ScriptableObject it creates.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly 1/60 s, so after n frames time is n/60; in Unity deltaTime is
        /// measured and varies from frame to frame.
        /// </summary>
        public const float deltaTime = 1f / 60f;

        public static int frameCount { get; private set; }
        public static float time { get; private set; }

        // The host's part: runs one frame, calling Update on every live, enabled behaviour.
        public static void RunFrame()
        {
            frameCount++;
            time += deltaTime;
            // Only Update is sent; there is no Start before the first Update and no LateUpdate,
            // both of which Unity calls.
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour.enabled && !behaviour.destroyed)
                {
                    behaviour.Call("Update");
                }
            }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, GameObject> Assets = new Dictionary<string, GameObject>();

        // For a component type, that component of the asset's root.
        public static T Load<T>(string path) where T : Object
        {
            if (!Assets.TryGetValue(path, out GameObject asset))
            {
                return null;
            }
            return asset is T whole ? whole : asset.GetComponent<T>();
        }

        // The game's part: a new asset root at this path. Nothing built under it wakes.
        public static GameObject AddAsset(string path)
        {
            var asset = new GameObject(path.Substring(path.LastIndexOf('/') + 1)) { isAsset = true };
            Assets[path] = asset;
            return asset;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    // The maths is System.Numerics': its rotations give the engine's numbers, so Euler(0, 90, 0)
    // turns (0, 0, 1) into (1, 0, 0).
    public struct Quaternion
    {
        Numerics.Quaternion _value;

        Quaternion(Numerics.Quaternion value)
        {
            _value = value;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(Numerics.Quaternion.Identity); }
        }

        // Turns z degrees about z, then x about x, then y about y, as the engine does.
        public static Quaternion Euler(float x, float y, float z)
        {
            const float radians = MathF.PI / 180f;
            return new Quaternion(Numerics.Quaternion.CreateFromAxisAngle(Numerics.Vector3.UnitY, y * radians)
                * Numerics.Quaternion.CreateFromAxisAngle(Numerics.Vector3.UnitX, x * radians)
                * Numerics.Quaternion.CreateFromAxisAngle(Numerics.Vector3.UnitZ, z * radians));
        }

        internal Quaternion Inverse()
        {
            return new Quaternion(Numerics.Quaternion.Inverse(_value));
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(lhs._value * rhs._value);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Numerics.Vector3 turned = Numerics.Vector3.Transform(new Numerics.Vector3(point.x, point.y, point.z), rotation._value);
            return new Vector3(turned.X, turned.Y, turned.Z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Nothing is drawn here, so no block is kept.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MaterialPropertyBlock
    {
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public class Shader : Object
    {
        readonly string[] _properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        internal bool Declares(string property)
        {
            return Array.IndexOf(_properties, property) >= 0;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Shader shader { get; }
        public string[] shaderKeywords { get; set; } = Array.Empty<string>();
        public int renderQueue { get; set; }

        public bool HasProperty(string name)
        {
            return shader != null && shader.Declares(name);
        }

        public Color GetColor(string name)
        {
            return _colors.TryGetValue(name, out Color color) ? color : default(Color);
        }

        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            // Only the colors are copied, unlike Unity, which also copies the other property kinds
            // and the shader keywords.
            foreach (KeyValuePair<string, Color> color in mat._colors)
            {
                _colors[color.Key] = color.Value;
            }
        }
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Takes the size from a PNG's header; the pixels themselves are never drawn here.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted; Unity's LoadImage also loads JPG.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                return false;
            }
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // pivot and pixelsPerUnit are dropped; Unity keeps both on the sprite.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}
