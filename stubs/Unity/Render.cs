// Stand-in for the Unity engine (UnityEngine): meshes, skinned renderers, canvases, cameras and the graphics device.
using System;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // A dedicated server is started with -nographics and gets no device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Engine.CommandLine.Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    // Getters hand out copies, as Unity's do; a mesh uploaded as no longer readable gives empty arrays.
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private int[] _triangles = new int[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private bool _readable = true;

        public bool isReadable => _readable;
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get { return Get(_vertices); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return Get(_normals); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return Get(_tangents); } set { _tangents = (Vector4[])value.Clone(); } }
        public int[] triangles { get { return Get(_triangles); } set { _triangles = (int[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return Get(_boneWeights); } set { _boneWeights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])_bindposes.Clone(); } set { _bindposes = (Matrix4x4[])value.Clone(); } }

        private T[] Get<T>(T[] a) => _readable ? (T[])a.Clone() : new T[0];

        /// <summary>
        /// In this stub the call only clears the readable flag when asked, while Unity also uploads
        /// the mesh data to the graphics device.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) _readable = false;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // With no UVs to follow, each tangent is a unit vector across the normal.
        public void RecalculateTangents()
        {
            Vector4[] t = new Vector4[_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 d = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(d.x, d.y, d.z, 1f);
            }
            _tangents = t;
        }

        internal override Object CopyAsset()
        {
            Mesh m = (Mesh)base.CopyAsset();
            m._readable = true;
            return m;
        }
    }

    public class Material : Object { }

    public class Sprite : Object { }

    public class Renderer : Component { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Transform[] m_Bones = new Transform[0];

        public Mesh sharedMesh;
        public Transform rootBone;

        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = (Transform[])value.Clone(); } }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    // An orthographic view along its own forward axis, centred on the screen.
    public class Camera : Behaviour
    {
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            return new Vector3(local.x + Screen.width * 0.5f, local.y + Screen.height * 0.5f, local.z);
        }

        internal Vector3 ScreenToWorldPoint(Vector2 s) => transform.TransformPoint(new Vector3(s.x - Screen.width * 0.5f, s.y - Screen.height * 0.5f, 0f));
    }

    // A root overlay canvas covers the screen: its rect is the screen, one unit a pixel.
    public class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera;

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; Fit(); }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }

        private void Awake() => Fit();

        private void Fit()
        {
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || rootCanvas != this || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        // With no camera (an overlay canvas) a world point is a screen pixel.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 s = cam != null ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
            return new Vector2(s.x, s.y);
        }

        // Where the view ray through the screen point meets the rect's plane.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin = cam != null ? cam.ScreenToWorldPoint(screenPoint) : new Vector3(screenPoint.x, screenPoint.y, 0f);
            Vector3 dir = cam != null ? cam.transform.rotation * Vector3.forward : Vector3.forward;
            Vector3 normal = rect.rotation * -Vector3.forward;
            float den = Vector3.Dot(normal, dir);
            if (Mathf.Abs(den) < 1e-6f) return false;
            worldPoint = origin + dir * (Vector3.Dot(normal, rect.position - origin) / den);
            return true;
        }
    }
}
