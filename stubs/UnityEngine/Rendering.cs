// Stand-in of the Unity engine's scriptable render pipeline (URP and its render graph), not the
// real thing. It has only what the game's ink-wash post effect touches. Nothing renders in the
// stand-in, so beginCameraRendering is never raised, no pass is ever recorded or run, and these
// calls do nothing.

using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        /// <summary>Never raised: the stand-in never renders, so handlers need not be kept.</summary>
        public static event System.Action<ScriptableRenderContext, Camera> beginCameraRendering
        {
            add { }
            remove { }
        }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            return new Material(shader);
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }
    }

    public class RTHandle
    {
    }

    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass)
        {
        }
    }

    /// <summary>Per-frame data blocks, one of each type, made on first request.</summary>
    public class ContextContainer
    {
        readonly Dictionary<System.Type, object> _items = new Dictionary<System.Type, object>();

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

    public class RasterCommandBuffer
    {
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [System.Flags]
    public enum AccessFlags
    {
        Read = 1,
        Write = 2,
    }

    public struct TextureDesc
    {
        public string name;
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

        public bool IsValid() => Handle != null;

        public static implicit operator RTHandle(TextureHandle handle) => handle.Handle;
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext)
        where PassData : class, new();

    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd;
    }

    public interface IBaseRenderGraphBuilder
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);

        void UseAllGlobalTextures(bool enable);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder, System.IDisposable
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);

        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>Collects a frame's passes; with no GPU to run them on, the stand-in keeps none.</summary>
    public class RenderGraph
    {
        public TextureDesc GetTextureDesc(TextureHandle texture)
        {
            return default;
        }

        public TextureHandle CreateTexture(TextureDesc desc)
        {
            return new TextureHandle(new RTHandle());
        }

        /// <summary>Starts a raster pass; its data object is made here and filled in by the caller.</summary>
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData)
            where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
            {
            }

            public void UseAllGlobalTextures(bool enable)
            {
            }

            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write)
            {
            }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRenderingPostProcessing = 550,
    }

    [System.Flags]
    public enum ScriptableRenderPassInput
    {
        Depth = 1,
        Normal = 2,
        Color = 4,
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        public bool requiresIntermediateTexture { get; set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput)
        {
        }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
        }
    }

    public class ScriptableRenderer
    {
        /// <summary>Nothing renders the next frame, so the pass is not kept.</summary>
        public void EnqueuePass(ScriptableRenderPass pass)
        {
        }
    }

    public class UniversalAdditionalCameraData
    {
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }

    public static class CameraExtensions
    {
        /// <summary>Fresh settings each time: the stand-in keeps no per-camera pipeline state.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            return new UniversalAdditionalCameraData();
        }
    }

    /// <summary>The frame's camera textures; nothing renders, so none is ever set.</summary>
    public class UniversalResourceData
    {
        public bool isActiveTargetBackBuffer { get; }

        public TextureHandle cameraColor { get; set; }

        public TextureHandle activeColorTexture => cameraColor;

        public TextureHandle cameraDepthTexture { get; }

        public TextureHandle cameraNormalsTexture { get; }
    }
}
