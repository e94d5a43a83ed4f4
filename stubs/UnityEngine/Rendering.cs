// Plain stand-in for the Unity engine's rendering side (Shader, Material, Renderer, LineRenderer, Camera,
// UnityEngine.Rendering enums): nothing is drawn; the state scripts set is kept and read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private Shader(string name)
        {
            this.name = name;
        }

        // Every shader name resolves in this stand-in.
        public static Shader Find(string name) => new Shader(name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            _props["_Color"] = Color.white;
            _props["_MainTex"] = null;
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// True only for _Color, _MainTex and names set earlier, whatever the shader is; in Unity
        /// the answer depends on the properties the shader declares.
        /// </summary>
        public bool HasProperty(string propertyName) => _props.ContainsKey(propertyName);
        public void SetInt(string propertyName, int value) => _props[propertyName] = (float)value;
        public void SetFloat(string propertyName, float value) => _props[propertyName] = value;
        public void SetColor(string propertyName, Color value) => _props[propertyName] = value;
        public void SetTexture(string propertyName, Texture value) => _props[propertyName] = value;
        public float GetFloat(string propertyName) => _props.TryGetValue(propertyName, out object v) && v is float f ? f : 0f;
        public Color GetColor(string propertyName) => _props.TryGetValue(propertyName, out object v) && v is Color c ? c : default;
        public Texture GetTexture(string propertyName) => _props.TryGetValue(propertyName, out object v) ? v as Texture : null;
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material material
        {
            // The stored material itself comes back, so every renderer and clone sharing it sees
            // changes made through this getter; Unity's getter instead hands this renderer its own
            // copy the first time it is read.
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        internal override void ResetForClone()
        {
            _materials = (Material[])_materials.Clone();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public int numCapVertices;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(positions, _positions, n);
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            _positions = (Vector3[])_positions.Clone();
        }
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new List<Camera>();

        public Camera()
        {
            lock (Cameras) Cameras.Add(this);
        }

        internal override void ResetForClone()
        {
            lock (Cameras) Cameras.Add(this);
        }

        // The enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                foreach (Camera c in all)
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                // When no enabled camera is tagged MainCamera, this falls back to the first
                // enabled camera, where Unity gives null.
                return all.Length > 0 ? all[0] : null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                lock (Cameras)
                {
                    Cameras.RemoveAll(c => !IsAlive(c));
                    return Cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
                }
            }
        }
    }
}
