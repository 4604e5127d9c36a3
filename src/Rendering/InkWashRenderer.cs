/*
 * Turns one camera's image into an ink-wash look using a URP render-graph pass. OnEnable loads the
 * post shader, creates the material and the pass, and hooks beginCameraRendering. Each frame, the
 * hook copies the inspector settings into the material and enqueues the pass. The pass copies the
 * active colour through the material into a new texture, then makes that texture the camera
 * colour. OnDisable unhooks and destroys the material.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Ancient.Rendering
{
    [RequireComponent(typeof(Camera))]
    public class InkWashRenderer : MonoBehaviour
    {
        public Color InkColor = new Color(0.11f, 0.10f, 0.10f);
        public Color PaperColor = new Color(0.93f, 0.89f, 0.80f);
        [Range(0f, 1f)] public float EdgeStrength = 0.9f;
        public float EdgeFadeDistance = 90f;
        [Range(0f, 1f)] public float Desaturate = 0.35f;
        public int DebugMode;

        private Camera _cam;
        private Material _mat;
        private InkWashPass _pass;

        private void OnEnable()
        {
            _cam = GetComponent<Camera>();
            var sh = Resources.Load<Shader>("Shaders/InkWashPost");
            // This returns before subscribing, so no pass is ever queued without the shader.
            if (sh == null) { Debug.LogError("InkWashPost shader missing"); enabled = false; return; }
            _mat = CoreUtils.CreateEngineMaterial(sh);
            _pass = new InkWashPass(_mat);
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            CoreUtils.Destroy(_mat);
        }

        private void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // beginCameraRendering fires for every camera, scene view included, so other cameras
            // are skipped. The null check skips frames after the material has been destroyed.
            if (cam != _cam || _mat == null) return;
            // The colours are converted from sRGB to linear before being passed as vectors.
            _mat.SetVector("_InkColor", InkColor.linear);
            _mat.SetVector("_PaperColor", PaperColor.linear);
            _mat.SetFloat("_EdgeStrength", EdgeStrength);
            _mat.SetFloat("_EdgeFadeDistance", EdgeFadeDistance);
            _mat.SetFloat("_Desaturate", Desaturate);
            _mat.SetFloat("_DebugMode", DebugMode);
            // The pass is enqueued again every frame because URP only runs passes queued for the
            // current frame.
            cam.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(_pass);
        }
    }

    public class InkWashPass : ScriptableRenderPass
    {
        private readonly Material _mat;

        public InkWashPass(Material mat)
        {
            _mat = mat;
            // The pass runs before post-processing, so tonemapping and other effects apply to the
            // inked image.
            renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
            // This asks URP to produce the depth, normals and opaque colour textures that the
            // shader samples.
            ConfigureInput(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Normal | ScriptableRenderPassInput.Color);
            requiresIntermediateTexture = true;   // blit must read the backbuffer -> needs a real texture
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var resources = frameData.Get<UniversalResourceData>();
            // The backbuffer cannot be sampled as a texture, so the pass is skipped when it is the
            // active target.
            if (resources.isActiveTargetBackBuffer) return;
            var src = resources.activeColorTexture;
            var desc = renderGraph.GetTextureDesc(src);
            desc.name = "_InkWashColor";
            // No clear is needed because the fullscreen blit overwrites every pixel.
            desc.clearBuffer = false;
            var dst = renderGraph.CreateTexture(desc);

            using (var b = renderGraph.AddRasterRenderPass<PassData>("Ink Wash", out var d))
            {
                d.Source = src;
                d.Mat = _mat;
                // Declaring these reads lets the render graph order the pass after their producers
                // and keep them alive. Depth and normals are declared only when they exist.
                b.UseTexture(src, AccessFlags.Read);
                if (resources.cameraDepthTexture.IsValid()) b.UseTexture(resources.cameraDepthTexture, AccessFlags.Read);
                if (resources.cameraNormalsTexture.IsValid()) b.UseTexture(resources.cameraNormalsTexture, AccessFlags.Read);
                b.UseAllGlobalTextures(true);
                b.SetRenderAttachment(dst, 0, AccessFlags.Write);
                // A scale of (1, 1) with offset (0, 0) samples the whole source, using shader pass
                // 0.
                b.SetRenderFunc((PassData data, RasterGraphContext ctx) =>
                    Blitter.BlitTexture(ctx.cmd, data.Source, new Vector4(1, 1, 0, 0), data.Mat, 0));
            }
            // Later passes now read the inked texture. The source is never read and written in the
            // same pass.
            resources.cameraColor = dst;
        }

        /// <summary>
        /// Holds what the render function needs, because it runs later from the recorded graph.
        /// </summary>
        private class PassData
        {
            public TextureHandle Source;
            public Material Mat;
        }
    }
}
