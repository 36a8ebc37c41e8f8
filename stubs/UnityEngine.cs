// Stand-in for the Unity engine: the objects, texture, sprite, maths and UI fields that the
// plug-in touches, with no rendering. Not Unity itself.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._id = ++_lastId;
            if (copy is Component component)
                component.transform = new Transform();
            parent.children.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        private Transform _transform;

        public Transform transform
        {
            get => _transform ??= this as Transform ?? new Transform();
            internal set => _transform = value;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>Keeps the objects placed under it, in order.</summary>
    public class Transform : Component
    {
        public readonly List<Object> children = new();
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        private byte[] _data;

        public void LoadRawTextureData(byte[] data) => _data = data;
        public byte[] GetRawTextureData() => _data;

        /// <summary>
        /// Empty here; Unity's Apply uploads the pixel data to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Vector2(float x, float y);

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Random
    {
        /// <summary>
        /// Draws from 0 up to but never reaching 1; Unity's Random.value can also return 1.
        /// </summary>
        public static float value => System.Random.Shared.NextSingle();
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
