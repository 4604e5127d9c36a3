// Stand-in of the Unity engine, not the real thing: textures, render targets, cameras, lights,
// materials and meshes with only what the game calls. Nothing is ever rasterised; there is no GPU
// and no renderer, so cameras draw nothing and the screen and every render target read back black.

using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    /// <summary>
    /// A CPU-side image, bottom row first as in the engine (y = 0 is the bottom). Only colour is
    /// kept, three bytes a pixel: nothing reads alpha, and PNGs are written without it.
    /// </summary>
    public class Texture2D : Texture
    {
        static Texture2D _white;

        internal readonly byte[] Pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 3];
        }

        /// <summary>The format and mip maps change nothing: only colour is kept and nothing samples.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        /// <summary>Made again if someone destroyed it, so a reset engine still hands out a live one.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4);
                    System.Array.Fill(_white.Pixels, (byte)255);
                }
                return _white;
            }
        }

        /// <summary>Coordinates outside the image are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = (y * width + x) * 3;
            Pixels[i] = ToByte(color.r);
            Pixels[i + 1] = ToByte(color.g);
            Pixels[i + 2] = ToByte(color.b);
        }

        /// <summary>SetPixel already writes the buffer every reader uses; there is no GPU copy.</summary>
        public void Apply()
        {
        }

        /// <summary>
        /// Copies a block of the active render target (or the screen) to (destX, destY). Nothing is
        /// ever drawn on either, so the block comes out black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var black = new Color(0f, 0f, 0f);
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, black);
            }
        }

        internal static byte ToByte(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)(v * 255f + 0.5f);
        }
    }

    /// <summary>An off-screen render target. Nothing renders into it, so it keeps no pixels.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>The target ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public void Release()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>An RGB PNG of the texture.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return Png.Encode(tex.width, tex.height, tex.Pixels);
        }
    }

    public static class ScreenCapture
    {
        /// <summary>The screen is never drawn on, so the PNG is black at the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height).EncodeToPNG());
        }
    }

    /// <summary>A minimal PNG writer: 8-bit RGB, no filtering, zlib-compressed image data.</summary>
    static class Png
    {
        static uint[] _crcTable;

        /// <summary>Encodes w by h RGB pixels, three bytes each, rows bottom to top as in the engine.</summary>
        public static byte[] Encode(int w, int h, byte[] rgb)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                var line = new byte[1 + w * 3];
                for (int row = 0; row < h; row++)
                {
                    // PNG runs top to bottom, the engine's textures bottom to top; line[0] = 0
                    // is filter type none.
                    System.Buffer.BlockCopy(rgb, (h - 1 - row) * w * 3, line, 1, w * 3);
                    z.Write(line, 0, line.Length);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            PutBE(ihdr, 0, (uint)w);
            PutBE(ihdr, 4, (uint)h);
            ihdr[8] = 8;                          // bit depth
            ihdr[9] = 2;                          // colour type: RGB
            ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0; // deflate, adaptive filtering, no interlace
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            PutBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            // The CRC covers the type and the data, not the length.
            uint crc = 0xFFFFFFFFu;
            crc = Crc(crc, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length);
            var tail = new byte[4];
            PutBE(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] buf, int start, int count)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _crcTable = t;
            }
            for (int i = start; i < start + count; i++) crc = _crcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void PutBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }
    }

    /// <summary>A viewpoint. There is no renderer, so Render leaves the target untouched.</summary>
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public void Render()
        {
        }
    }

    public enum LightType
    {
        Point = 2,
    }

    /// <summary>A light source, kept as data since nothing is lit.</summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = Color.white;
    }

    /// <summary>A shader handle with no shader code; Resources.Load makes these.</summary>
    public class Shader : Object
    {
    }

    /// <summary>Its property values are not kept: nothing renders with them.</summary>
    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public void SetColor(string name, Color value)
        {
        }

        public void SetFloat(string name, float value)
        {
        }

        public void SetVector(string name, Vector4 value)
        {
        }
    }

    /// <summary>Its geometry is not kept: nothing draws it, and the game reads nothing back.</summary>
    public class Mesh : Object
    {
        public void SetVertices(List<Vector3> inVertices)
        {
        }

        public void SetNormals(List<Vector3> inNormals)
        {
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public static class ColorUtility
    {
        /// <summary>RRGGBB in upper-case hex, each channel clamped to 0..1.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            return Texture2D.ToByte(color.r).ToString("X2") + Texture2D.ToByte(color.g).ToString("X2")
                 + Texture2D.ToByte(color.b).ToString("X2");
        }
    }
}
