// Stand-in for the engine's rendering types: renderers, meshes, materials, shaders, textures, cameras, light probes,
// render settings and the screen, as plain data holders (nothing is drawn).

namespace UnityEngine
{
    /// <summary>Base of renderers (plain data).</summary>
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        /// <summary>Enabled, not forced off and on an active object (no cameras are consulted).</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        /// <summary>A box at the transform, sized by its world scale.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? new Material[0]).Clone();
        }
    }

    /// <summary>Draws a mesh (plain data).</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A skinned mesh renderer: mesh, bones and root bone (plain data).</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_bones.Clone();
            set => m_bones = (Transform[])(value ?? new Transform[0]).Clone();
        }
    }

    /// <summary>Mesh data (plain data; both members are settable so a world can describe its meshes).</summary>
    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
        public int vertexCount { get; set; }
    }

    /// <summary>A material: a shader (plain data).</summary>
    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
        }

        public Shader shader { get; set; }
    }

    /// <summary>A shader.</summary>
    public sealed class Shader : Object
    {
    }

    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
    }

    /// <summary>A render target (plain data).</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
        }

        public void Release()
        {
        }
    }

    /// <summary>A camera (plain data); Camera.main is the first enabled camera tagged "MainCamera".</summary>
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }

        public static Camera main => System.Array.Find(FindObjectsOfType<Camera>(), c => c.enabled && c.CompareTag("MainCamera"));
    }

    /// <summary>Light probe data; nothing to rebuild in the stand-in.</summary>
    public sealed class LightProbes : Object
    {
        public static void Tetrahedralize()
        {
        }
    }

    /// <summary>Scene-wide render settings (plain data).</summary>
    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    /// <summary>Screen size (a fixed stand-in resolution).</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Shows a texture (plain data).</summary>
    public class RawImage : Behaviour
    {
        public Texture texture { get; set; }
    }
}
