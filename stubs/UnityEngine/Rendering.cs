// Stand-in of the Unity engine's scriptable render pipeline (URP and its render graph), not the
// real thing. It has only what the game's ink-wash post effect touches. Nothing renders in the
// stand-in, so beginCameraRendering is never raised and these types are only ever recorded into,
// never executed against a GPU.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    /// <summary>Per-camera state handed to render callbacks; empty in the stand-in.</summary>
    public struct ScriptableRenderContext
    {
    }

    /// <summary>Hooks into the render loop.</summary>
    public static class RenderPipelineManager
    {
        static System.Action<ScriptableRenderContext, Camera> _beginCameraRendering;

        /// <summary>
        /// Raised before each camera renders. The stand-in never renders, so it is never raised;
        /// handlers are only kept so adding and removing behave.
        /// </summary>
        public static event System.Action<ScriptableRenderContext, Camera> beginCameraRendering
        {
            add => _beginCameraRendering += value;
            remove => _beginCameraRendering -= value;
        }
    }

    /// <summary>Small engine helpers used by render features.</summary>
    public static class CoreUtils
    {
        /// <summary>A new material for the shader.</summary>
        public static Material CreateEngineMaterial(Shader shader)
        {
            return new Material(shader);
        }

        /// <summary>Destroys the object if it is still alive.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }
    }

    /// <summary>A texture in the render graph's hands, with the description it was made from.</summary>
    public class RTHandle
    {
        internal RTHandle(TextureDesc desc)
        {
            Desc = desc;
        }

        /// <summary>What was asked for when the texture was made.</summary>
        internal TextureDesc Desc { get; }
    }

    /// <summary>Full-screen copies through a material.</summary>
    public static class Blitter
    {
        /// <summary>Records a copy of source through material's pass into the current target.</summary>
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass)
        {
            cmd.Blits.Add((source, scaleBias, material, pass));
        }
    }

    /// <summary>Per-frame data blocks, one of each type, made on first request.</summary>
    public class ContextContainer
    {
        readonly Dictionary<System.Type, object> _items = new Dictionary<System.Type, object>();

        /// <summary>The block of type T, made when first asked for.</summary>
        public T Get<T>() where T : class, new()
        {
            if (!_items.TryGetValue(typeof(T), out var item))
            {
                item = new T();
                _items[typeof(T)] = item;
            }
            return (T)item;
        }
    }

    /// <summary>Commands a raster pass records; the stand-in keeps the blits as a list.</summary>
    public class RasterCommandBuffer
    {
        /// <summary>Blits recorded so far, in order.</summary>
        internal readonly List<(RTHandle source, Vector4 scaleBias, Material material, int pass)> Blits =
            new List<(RTHandle, Vector4, Material, int)>();
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    /// <summary>How a pass uses a texture.</summary>
    [System.Flags]
    public enum AccessFlags
    {
        /// <summary>Not used.</summary>
        None = 0,
        /// <summary>Read from.</summary>
        Read = 1,
        /// <summary>Written to.</summary>
        Write = 2,
    }

    /// <summary>What a texture should be like when the graph makes it.</summary>
    public struct TextureDesc
    {
        /// <summary>Name shown in debugging tools.</summary>
        public string name;

        /// <summary>Whether the texture is cleared before first use.</summary>
        public bool clearBuffer;
    }

    /// <summary>A reference to a texture managed by the render graph; default means none.</summary>
    public struct TextureHandle
    {
        internal TextureHandle(RTHandle handle)
        {
            Handle = handle;
        }

        internal RTHandle Handle { get; }

        /// <summary>True when the handle names a texture.</summary>
        public bool IsValid() => Handle != null;

        /// <summary>The texture behind the handle.</summary>
        public static implicit operator RTHandle(TextureHandle handle) => handle.Handle;
    }

    /// <summary>The code a pass runs when the graph executes it.</summary>
    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext)
        where PassData : class, new();

    /// <summary>What a raster pass's render function gets: its command buffer.</summary>
    public struct RasterGraphContext
    {
        /// <summary>Where the pass records its commands.</summary>
        public RasterCommandBuffer cmd;
    }

    /// <summary>Declares what a pass reads.</summary>
    public interface IBaseRenderGraphBuilder
    {
        /// <summary>Declares a texture the pass uses.</summary>
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);

        /// <summary>Declares that the pass may read any global texture.</summary>
        void UseAllGlobalTextures(bool enable);
    }

    /// <summary>Sets up a raster pass; disposing it adds the pass to the graph.</summary>
    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder, System.IDisposable
    {
        /// <summary>Sets the colour target at the given index.</summary>
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);

        /// <summary>Sets the function the pass runs.</summary>
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>
    /// Collects passes and textures for one frame. The stand-in only records them: there is no GPU
    /// to run the recorded render functions on.
    /// </summary>
    public class RenderGraph
    {
        readonly List<Pass> _passes = new List<Pass>();

        /// <summary>The description the texture was made from (default for an invalid handle).</summary>
        public TextureDesc GetTextureDesc(TextureHandle texture)
        {
            return texture.IsValid() ? texture.Handle.Desc : default;
        }

        /// <summary>A new graph-managed texture.</summary>
        public TextureHandle CreateTexture(TextureDesc desc)
        {
            return new TextureHandle(new RTHandle(desc));
        }

        /// <summary>Starts a raster pass; its data object is made here and filled in by the caller.</summary>
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData)
            where PassData : class, new()
        {
            passData = new PassData();
            return new Builder(this, passName, passData);
        }

        /// <summary>One recorded pass.</summary>
        internal class Pass
        {
            public string Name;
            public readonly List<(TextureHandle tex, AccessFlags flags)> Uses = new List<(TextureHandle, AccessFlags)>();
            public readonly Dictionary<int, (TextureHandle tex, AccessFlags flags)> Attachments = new Dictionary<int, (TextureHandle, AccessFlags)>();
            public bool AllGlobals;
            public System.Action<RasterGraphContext> Run;
            public readonly RasterCommandBuffer Commands = new RasterCommandBuffer();
        }

        sealed class Builder : IRasterRenderGraphBuilder
        {
            readonly RenderGraph _graph;
            readonly object _data;
            readonly Pass _pass;
            bool _done;

            public Builder(RenderGraph graph, string name, object data)
            {
                _graph = graph;
                _data = data;
                _pass = new Pass { Name = name };
            }

            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
            {
                _pass.Uses.Add((input, flags));
            }

            public void UseAllGlobalTextures(bool enable)
            {
                _pass.AllGlobals = enable;
            }

            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write)
            {
                _pass.Attachments[index] = (tex, flags);
            }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
                var data = (PassData)_data;
                _pass.Run = renderFunc == null ? null : ctx => renderFunc(data, ctx);
            }

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                _graph._passes.Add(_pass);
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Points in the frame where a pass can run.</summary>
    public enum RenderPassEvent
    {
        /// <summary>After the scene is drawn and before post-processing.</summary>
        BeforeRenderingPostProcessing = 550,
    }

    /// <summary>Camera textures a pass asks the renderer to provide.</summary>
    [System.Flags]
    public enum ScriptableRenderPassInput
    {
        /// <summary>Nothing.</summary>
        None = 0,
        /// <summary>The depth texture.</summary>
        Depth = 1,
        /// <summary>The normals texture.</summary>
        Normal = 2,
        /// <summary>The opaque colour texture.</summary>
        Color = 4,
    }

    /// <summary>A custom pass a renderer runs at its renderPassEvent.</summary>
    public abstract class ScriptableRenderPass
    {
        /// <summary>When in the frame the pass runs.</summary>
        public RenderPassEvent renderPassEvent { get; set; }

        /// <summary>Whether the pass needs the camera to draw into a texture rather than the back buffer.</summary>
        public bool requiresIntermediateTexture { get; set; }

        /// <summary>The camera textures the pass asked for.</summary>
        internal ScriptableRenderPassInput Input { get; private set; }

        /// <summary>Asks the renderer to make these camera textures available.</summary>
        public void ConfigureInput(ScriptableRenderPassInput passInput)
        {
            Input = passInput;
        }

        /// <summary>Adds the pass's work to the frame's render graph.</summary>
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
        }
    }

    /// <summary>A camera's renderer: it keeps the passes queued for the next frame.</summary>
    public class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> _queued = new List<ScriptableRenderPass>();

        internal ScriptableRenderer()
        {
        }

        /// <summary>Queues a pass for this frame.</summary>
        public void EnqueuePass(ScriptableRenderPass pass)
        {
            _queued.Add(pass);
        }
    }

    /// <summary>The pipeline's extra settings for a camera.</summary>
    public class UniversalAdditionalCameraData
    {
        internal UniversalAdditionalCameraData()
        {
        }

        /// <summary>The renderer that draws this camera.</summary>
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }

    /// <summary>Pipeline access from a Camera.</summary>
    public static class CameraExtensions
    {
        static readonly ConditionalWeakTable<Camera, UniversalAdditionalCameraData> Data =
            new ConditionalWeakTable<Camera, UniversalAdditionalCameraData>();

        /// <summary>The camera's pipeline settings, made on first request.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            return Data.GetValue(camera, _ => new UniversalAdditionalCameraData());
        }
    }

    /// <summary>The frame's camera textures, as seen by render-graph passes.</summary>
    public class UniversalResourceData
    {
        /// <summary>True when the camera draws straight to the back buffer, with no colour texture.</summary>
        public bool isActiveTargetBackBuffer { get; internal set; }

        /// <summary>The camera's colour texture; a pass may replace it with its own output.</summary>
        public TextureHandle cameraColor { get; set; }

        /// <summary>The back buffer, used when isActiveTargetBackBuffer.</summary>
        internal TextureHandle BackBufferColor { get; set; }

        /// <summary>Where the camera is drawing now: the back buffer or the colour texture.</summary>
        public TextureHandle activeColorTexture => isActiveTargetBackBuffer ? BackBufferColor : cameraColor;

        /// <summary>The depth texture, if one was asked for.</summary>
        public TextureHandle cameraDepthTexture { get; internal set; }

        /// <summary>The normals texture, if one was asked for.</summary>
        public TextureHandle cameraNormalsTexture { get; internal set; }
    }
}
