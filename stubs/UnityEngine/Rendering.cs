// Stand-in for Unity's rendering types: the data is kept and readable, nothing is drawn; GPU commands are only recorded. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh data, property blocks and LOD arrays are copied on most gets and sets, and a renderer
    /// stores its own copy of each property block it is given, so changing a returned array or a
    /// passed block leaves stored state alone; several submesh, format and type arguments are
    /// accepted but not used.
    /// </summary>
    public enum MotionVectorGenerationMode { Object, ForceNoMotion }
    public enum TextureFormat { RGBA32 = 4, DXT5 = 12 }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Vector2[] m_uv = new Vector2[0];
        int[] m_triangles = new int[0];

        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        /// <summary>
        /// Read-only here, so tangents come only from RecalculateTangents, whereas Unity's Mesh
        /// also lets tangents be assigned.
        /// </summary>
        public Vector4[] tangents => (Vector4[])m_tangents.Clone();
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }

        public void GetVertices(List<Vector3> vertices) => Fill(vertices, m_vertices);
        public void SetVertices(List<Vector3> vertices) => m_vertices = vertices.ToArray();
        public void GetNormals(List<Vector3> normals) => Fill(normals, m_normals);
        public void SetNormals(List<Vector3> normals) => m_normals = normals.ToArray();
        /// <summary>
        /// The submesh index is ignored and every triangle index of the mesh comes back, whereas
        /// Unity returns only the indices of that submesh.
        /// </summary>
        public void GetTriangles(List<int> triangles, int submesh) => Fill(triangles, m_triangles);

        /// <summary>
        /// The submesh argument is ignored and the list replaces all triangles, unlike Unity, which
        /// sets only the given submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            m_triangles = triangles.ToArray();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        static void Fill<T>(List<T> list, T[] items)
        {
            list.Clear();
            list.AddRange(items);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var result = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var vertex in m_vertices)
            {
                result.Encapsulate(vertex);
            }
            bounds = result;
        }

        // Per-vertex tangents from the triangles' UV directions, orthogonalized against the normals.
        public void RecalculateTangents()
        {
            var sums = new Vector3[m_vertices.Length];
            for (var i = 0; i + 2 < m_triangles.Length && m_uv.Length == m_vertices.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                var det = d1.x * d2.y - d2.x * d1.y;
                var tangent = Mathf.Abs(det) < 1e-12f ? Vector3.zero : (e1 * d2.y - e2 * d1.y) / det;
                sums[a] += tangent;
                sums[b] += tangent;
                sums[c] += tangent;
            }
            m_tangents = new Vector4[m_vertices.Length];
            for (var i = 0; i < sums.Length; i++)
            {
                var normal = i < m_normals.Length ? m_normals[i] : Vector3.zero;
                var t = (sums[i] - normal * Vector3.Dot(normal, sums[i])).normalized;
                // w is always 1 here, whereas Unity's RecalculateTangents stores the handedness
                // sign, which can be -1.
                m_tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        // Appends each instance's mesh, vertices moved by its matrix, into this mesh as one submesh.
        public void CombineMeshes(CombineInstance[] combine)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            // Tangents of the instances are not merged and this mesh keeps its previous tangent
            // array, unlike Unity, which combines tangents as well.
            foreach (var instance in combine)
            {
                triangles.AddRange(instance.mesh.m_triangles.Select(index => index + vertices.Count));
                vertices.AddRange(instance.mesh.m_vertices.Select(instance.transform.MultiplyPoint3x4));
                normals.AddRange(instance.mesh.m_normals.Select(normal => instance.transform.MultiplyVector(normal).normalized));
                uv.AddRange(instance.mesh.m_uv);
            }
            m_vertices = vertices.ToArray();
            m_normals = normals.ToArray();
            m_uv = uv.ToArray();
            m_triangles = triangles.ToArray();
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            return new Mesh { m_vertices = m_vertices, m_normals = m_normals, m_tangents = m_tangents, m_uv = m_uv, m_triangles = m_triangles, bounds = bounds };
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;

        readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();

        /// <summary>
        /// True whenever the renderer is enabled and its object is active, unlike Unity, where it
        /// is true only while some camera actually renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => m_blocks[materialIndex] = properties?.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (m_blocks.TryGetValue(materialIndex, out var block) && block != null)
            {
                properties.CopyFrom(block);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    // Colours are kept as vectors, as the GPU sees them: GetVector reads a colour and GetColor a vector.
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();

        public void SetColor(int nameID, Color value) => m_values[nameID] = (Vector4)value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => m_values[nameID] = values.Clone();

        public Color GetColor(int nameID) => Get<Vector4>(nameID);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Matrix4x4 GetMatrix(int nameID) => Get<Matrix4x4>(nameID);
        public Vector4[] GetVectorArray(int nameID) => Get<Vector4[]>(nameID);

        internal T Get<T>(int nameID) => m_values.TryGetValue(nameID, out var value) && value is T result ? result : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other.m_values)
            {
                m_values[pair.Key] = pair.Value;
            }
        }

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }
    }

    // A material "has" a property once a value is set on it: the host sets its shader's defaults.
    public class Material : Object
    {
        readonly MaterialPropertyBlock m_properties = new MaterialPropertyBlock();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader == null ? string.Empty : shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_properties.CopyFrom(source.m_properties);
            m_keywords.UnionWith(source.m_keywords);
        }

        public bool HasProperty(int nameID) => m_properties.m_values.ContainsKey(nameID);
        public void SetColor(int nameID, Color value) => m_properties.SetColor(nameID, value);
        public void SetFloat(int nameID, float value) => m_properties.SetFloat(nameID, value);
        public void SetVector(int nameID, Vector4 value) => m_properties.SetVector(nameID, value);
        public Color GetColor(int nameID) => m_properties.GetColor(nameID);
        public Vector4 GetVector(int nameID) => m_properties.GetVector(nameID);

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out var id))
            {
                s_ids.Add(name, id = s_ids.Count + 1);
            }
            return id;
        }
    }

    public class ComputeShader : Object
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_black;

        public TextureFormat format { get; }

        /// <summary>
        /// mipChain is ignored and no pixel storage is made; only the size and format are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public static Texture2D blackTexture => s_black != null ? s_black : s_black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "black" };
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] LOD[] m_lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Slab test in the box's local space; the parameter along the world ray is the world distance.
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy)
            {
                return false;
            }
            var toLocal = transform.worldToLocalMatrix;
            var origin = toLocal.MultiplyPoint3x4(ray.origin);
            var direction = toLocal.MultiplyVector(ray.direction);
            float near = 0f, far = maxDistance;
            var normal = Vector3.zero;
            for (var axis = 0; axis < 3; axis++)
            {
                float min = center[axis] - size[axis] * 0.5f, max = center[axis] + size[axis] * 0.5f;
                if (Mathf.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < min || origin[axis] > max)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min - origin[axis]) / direction[axis], t2 = (max - origin[axis]) / direction[axis];
                if (Mathf.Min(t1, t2) > near)
                {
                    near = Mathf.Min(t1, t2);
                    normal = Vector3.zero;
                    normal[axis] = direction[axis] > 0f ? -1f : 1f;
                }
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far)
                {
                    return false;
                }
            }
            if (normal == Vector3.zero)
            {
                return false;
            }
            hitInfo.point = ray.GetPoint(near);
            hitInfo.distance = near;
            hitInfo.normal = transform.TransformDirection(normal);
            hitInfo.collider = this;
            return true;
        }
    }

    // A perspective camera looking along its transform's forward; pixel size from StandIn.screenWidth/screenHeight.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        public int pixelWidth => StandIn.screenWidth;
        public int pixelHeight => StandIn.screenHeight;

        /// <summary>
        /// Takes the first enabled camera on an active object among StandIn's objects, with no tag
        /// check, whereas Unity returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => StandIn.s_objects.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float Aspect => (float)pixelWidth / pixelHeight;

        public Ray ScreenPointToRay(Vector3 position)
        {
            var local = new Vector3((position.x / pixelWidth * 2f - 1f) * TanHalfFov * Aspect, (position.y / pixelHeight * 2f - 1f) * TanHalfFov, 1f);
            var direction = transform.TransformDirection(local);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(
                (local.x / (local.z * TanHalfFov * Aspect) + 1f) * 0.5f * pixelWidth,
                (local.y / (local.z * TanHalfFov) + 1f) * 0.5f * pixelHeight,
                local.z);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, mipCount;
        public GraphicsFormat graphicsFormat;
        public bool sRGB, enableRandomWrite, useMipMap, autoGenerateMips;

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount) : this()
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
        }

        public override string ToString() => $"{width}x{height} {graphicsFormat}{(enableRandomWrite ? " random-write" : "")}";
    }

    public enum ComputeBufferType { Default = 0, Constant = 8 }

    public class ComputeBuffer : IDisposable
    {
        byte[] m_data;

        public int count { get; }
        public int stride { get; }

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default)
        {
        }

        /// <summary>
        /// The buffer type is ignored; the contents live in a managed byte array of count times
        /// stride bytes, so 10 elements of stride 16 give 160 bytes.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            this.count = count;
            this.stride = stride;
            m_data = new byte[count * stride];
        }

        public void SetData(Array data) => Buffer.BlockCopy(data, 0, m_data, 0, Math.Min(Buffer.ByteLength(data), m_data.Length));
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(Buffer.ByteLength(data), m_data.Length));
        public void Release() => m_data = null;
        public void Dispose() => Release();
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing runs: the buffer's recorded commands are copied into StandIn.executedCommands,
        /// replacing whatever an earlier call stored there.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => StandIn.executedCommands = buffer.m_commands.ToArray();
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8, R32G32B32A32_UInt = 62 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public struct RenderTargetBinding
    {
    }

    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        readonly int m_nameID;
        readonly Texture m_texture;

        public RenderTargetIdentifier(int nameID)
        {
            m_nameID = nameID;
            m_texture = null;
        }

        public RenderTargetIdentifier(Texture texture)
        {
            m_nameID = 0;
            m_texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
        public bool Equals(RenderTargetIdentifier other) => m_nameID == other.m_nameID && ReferenceEquals(m_texture, other.m_texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => m_nameID;
        public override string ToString() => m_texture is null ? $"RT#{m_nameID}" : m_texture.name;
    }

    // Keeps a readable list of the commands given, in order; a draw keeps a copy of its property block.
    public class CommandBuffer : IDisposable
    {
        internal readonly List<StandIn.Command> m_commands = new List<StandIn.Command>();

        public string name { get; set; }

        void Record(string command, params object[] args) => m_commands.Add(new StandIn.Command(command, args));

        public void Clear() => m_commands.Clear();
        public void Dispose() => Clear();

        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => Record(nameof(SetRenderTarget), colors, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void SetViewport(Rect pixelRect) => Record(nameof(SetViewport), pixelRect);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties?.Copy());
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) => Record(nameof(GetTemporaryRT), nameID, desc);
        public void ReleaseTemporaryRT(int nameID) => Record(nameof(ReleaseTemporaryRT), nameID);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) => Record(nameof(SetComputeTextureParam), computeShader, kernelIndex, nameID, rt);
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) => Record(nameof(SetComputeVectorParam), computeShader, nameID, val);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) => Record(nameof(SetComputeBufferParam), computeShader, kernelIndex, nameID, buffer);
        public void SetComputeConstantBufferParam(ComputeShader computeShader, int nameID, ComputeBuffer buffer, int offset, int size) => Record(nameof(SetComputeConstantBufferParam), computeShader, nameID, buffer, offset, size);
        public void SetBufferData(ComputeBuffer buffer, Array data) => Record(nameof(SetBufferData), buffer, data.Clone());
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) => Record(nameof(DispatchCompute), computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record(nameof(Blit), source, dest);
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) => Record(nameof(CopyTexture), src, dst);
    }
}
