// Stand-in of the Unity engine, not the real thing: textures, render targets, cameras, lights,
// materials and meshes as plain data. Nothing is ever rasterised; there is no GPU and no renderer,
// so cameras draw nothing and render targets keep whatever pixels were last put in them.

using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Base of every image the engine knows: a size in pixels.</summary>
    public class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public virtual int width { get; protected set; }

        /// <summary>Height in pixels.</summary>
        public virtual int height { get; protected set; }
    }

    /// <summary>Pixel layouts a Texture2D can be created with.</summary>
    public enum TextureFormat
    {
        /// <summary>Three bytes per pixel, no alpha.</summary>
        RGB24 = 3,
        /// <summary>Four bytes per pixel with alpha.</summary>
        ARGB32 = 5,
    }

    /// <summary>Pixel layouts a RenderTexture can be created with.</summary>
    public enum RenderTextureFormat
    {
        /// <summary>Eight bits per channel with alpha.</summary>
        ARGB32 = 0,
    }

    /// <summary>
    /// A CPU-side image with a real RGBA buffer, bottom row first as in the engine (y = 0 is the
    /// bottom of the picture).
    /// </summary>
    public class Texture2D : Texture
    {
        static Texture2D _white;

        /// <summary>Four bytes per pixel (R, G, B, A), rows bottom to top.</summary>
        internal readonly byte[] Pixels;

        /// <summary>The layout given at creation; RGB24 has no alpha channel.</summary>
        internal TextureFormat Format { get; }

        /// <summary>A texture with alpha, cleared to transparent black.</summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true)
        {
        }

        /// <summary>A texture of the given layout; mip maps are ignored since nothing samples them.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new System.ArgumentException($"Texture2D size must be positive, got {width}x{height}");
            }
            this.width = width;
            this.height = height;
            Format = textureFormat;
            Pixels = new byte[width * height * 4];
            if (textureFormat == TextureFormat.RGB24)
            {
                // A format without alpha reads back as opaque.
                for (int i = 3; i < Pixels.Length; i += 4) Pixels[i] = 255;
            }
        }

        /// <summary>
        /// A shared small opaque white texture. It is made again if someone destroyed it, so a reset
        /// engine still hands out a live one.
        /// </summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = 255;
                }
                return _white;
            }
        }

        /// <summary>Writes one pixel; coordinates outside the image are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = (y * width + x) * 4;
            Pixels[i] = ToByte(color.r);
            Pixels[i + 1] = ToByte(color.g);
            Pixels[i + 2] = ToByte(color.b);
            Pixels[i + 3] = Format == TextureFormat.RGB24 ? (byte)255 : ToByte(color.a);
        }

        /// <summary>
        /// Would upload the pixels to the GPU. The buffer written by SetPixel and ReadPixels is
        /// already the one every reader uses, so there is nothing left to copy.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// Copies a block of pixels from the active render target (or, with none active, from the
        /// blank screen) into this texture at (destX, destY). Parts outside either image are
        /// skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            byte[] src = rt != null ? rt.Buffer : null;
            int srcW = rt != null ? rt.width : Screen.width, srcH = rt != null ? rt.height : Screen.height;
            for (int row = 0; row < h; row++)
            {
                int ry = sy + row, dy = destY + row;
                if (ry < 0 || ry >= srcH || dy < 0 || dy >= height) continue;
                for (int col = 0; col < w; col++)
                {
                    int rx = sx + col, dx = destX + col;
                    if (rx < 0 || rx >= srcW || dx < 0 || dx >= width) continue;
                    int d = (dy * width + dx) * 4;
                    if (src == null)
                    {
                        // The screen is never drawn on, so it reads as opaque black.
                        Pixels[d] = Pixels[d + 1] = Pixels[d + 2] = 0;
                        Pixels[d + 3] = 255;
                        continue;
                    }
                    int s = (ry * srcW + rx) * 4;
                    Pixels[d] = src[s];
                    Pixels[d + 1] = src[s + 1];
                    Pixels[d + 2] = src[s + 2];
                    Pixels[d + 3] = Format == TextureFormat.RGB24 ? (byte)255 : src[s + 3];
                }
            }
        }

        internal static byte ToByte(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)(v * 255f + 0.5f);
        }
    }

    /// <summary>
    /// An off-screen render target. Its RGBA buffer (rows bottom to top) is made on first use and
    /// dropped by Release; since nothing renders, it holds zeros unless stand-in code fills it.
    /// </summary>
    public class RenderTexture : Texture
    {
        byte[] _buffer;

        /// <summary>The target that ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>A target of the given size; depth bits and format are kept only as data.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            if (width <= 0 || height <= 0)
            {
                throw new System.ArgumentException($"RenderTexture size must be positive, got {width}x{height}");
            }
            this.width = width;
            this.height = height;
            Depth = depth;
            Format = format;
        }

        /// <summary>Bits of the depth buffer asked for at creation.</summary>
        internal int Depth { get; }

        /// <summary>The colour layout asked for at creation.</summary>
        internal RenderTextureFormat Format { get; }

        /// <summary>The pixel store, made again after Release the way the engine recreates it on use.</summary>
        internal byte[] Buffer => _buffer ??= new byte[width * height * 4];

        /// <summary>Frees the pixel store; the next use starts from a cleared one.</summary>
        public void Release()
        {
            _buffer = null;
        }
    }

    /// <summary>Encodes textures to image files.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// A PNG of the texture: RGB for RGB24 textures, RGBA otherwise, top row first as PNG
        /// wants it.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.Format != TextureFormat.RGB24;
            return Png.Encode(tex.width, tex.height, alpha, (x, y) => (y * tex.width + x) * 4, tex.Pixels);
        }
    }

    /// <summary>Saves what the screen shows.</summary>
    public static class ScreenCapture
    {
        /// <summary>
        /// Writes a PNG of the screen. Nothing is ever drawn to the screen in the stand-in, so the
        /// picture is opaque black at the screen's size.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            var black = new byte[] { 0, 0, 0, 255 };
            File.WriteAllBytes(filename, Png.Encode(w, h, false, (x, y) => 0, black));
        }
    }

    /// <summary>A minimal PNG writer: 8-bit truecolour, no filtering, zlib-compressed image data.</summary>
    static class Png
    {
        static uint[] _crcTable;

        /// <summary>
        /// Encodes an image whose pixel (x, y), with y = 0 at the bottom, starts at index(x, y) in
        /// rgba (four bytes per pixel).
        /// </summary>
        public static byte[] Encode(int w, int h, bool alpha, System.Func<int, int, int> index, byte[] rgba)
        {
            int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                var line = new byte[1 + w * channels];
                for (int row = 0; row < h; row++)
                {
                    // PNG runs top to bottom, the engine's textures bottom to top.
                    int y = h - 1 - row;
                    line[0] = 0; // filter type: none
                    int o = 1;
                    for (int x = 0; x < w; x++)
                    {
                        int i = index(x, y);
                        for (int c = 0; c < channels; c++) line[o++] = rgba[i + c];
                    }
                    z.Write(line, 0, line.Length);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            PutBE(ihdr, 0, (uint)w);
            PutBE(ihdr, 4, (uint)h);
            ihdr[8] = 8;                          // bit depth
            ihdr[9] = (byte)(alpha ? 6 : 2);      // colour type: RGBA or RGB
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

    /// <summary>
    /// A viewpoint. There is no renderer in the stand-in, so Render leaves the target untouched.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>Where Render would draw; null means the screen.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>Whether the camera projects without perspective.</summary>
        public bool orthographic { get; set; }

        /// <summary>Half the height of the view in world units, when orthographic.</summary>
        public float orthographicSize { get; set; } = 5f;

        /// <summary>Would draw the scene into targetTexture; with no renderer it draws nothing.</summary>
        public void Render()
        {
        }
    }

    /// <summary>Kinds of light source.</summary>
    public enum LightType
    {
        /// <summary>Light from a point in every direction.</summary>
        Point = 2,
    }

    /// <summary>A light source, kept as data since nothing is lit.</summary>
    public class Light : Behaviour
    {
        /// <summary>The shape of the light; new lights are point lights.</summary>
        public LightType type { get; set; } = LightType.Point;

        /// <summary>How far a point or spot light reaches, in metres.</summary>
        public float range { get; set; } = 10f;

        /// <summary>Brightness multiplier.</summary>
        public float intensity { get; set; } = 1f;

        /// <summary>The light's colour.</summary>
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A shader handle; the stand-in has no shader code, only the object.</summary>
    public class Shader : Object
    {
        /// <summary>An empty shader; Resources.Load makes these.</summary>
        public Shader()
        {
        }
    }

    /// <summary>A shader plus its property values, stored by name.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();

        /// <summary>A material for the shader, which may be null when the shader was not found.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>The shader this material feeds.</summary>
        public Shader shader { get; set; }

        /// <summary>Sets a colour property.</summary>
        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }

        /// <summary>Sets a float property.</summary>
        public void SetFloat(string name, float value)
        {
            _floats[name] = value;
        }

        /// <summary>Sets a vector property.</summary>
        public void SetVector(string name, Vector4 value)
        {
            _vectors[name] = value;
        }
    }

    /// <summary>Triangle geometry held on the CPU.</summary>
    public class Mesh : Object
    {
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly List<List<int>> _submeshes = new List<List<int>>();

        /// <summary>Lowest corner of the box around the vertices, after RecalculateBounds.</summary>
        internal Vector3 BoundsMin { get; private set; }

        /// <summary>Highest corner of the box around the vertices, after RecalculateBounds.</summary>
        internal Vector3 BoundsMax { get; private set; }

        /// <summary>Replaces the vertex positions with a copy of the list.</summary>
        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        /// <summary>Replaces the vertex normals with a copy of the list.</summary>
        public void SetNormals(List<Vector3> inNormals)
        {
            _normals.Clear();
            _normals.AddRange(inNormals);
        }

        /// <summary>
        /// Sets the triangle list of one submesh. Every index must name an existing vertex and the
        /// count must be a multiple of three, as the engine requires.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0) throw new System.ArgumentOutOfRangeException(nameof(submesh));
            if (triangles.Count % 3 != 0)
            {
                throw new System.ArgumentException("Triangle index count must be a multiple of 3");
            }
            foreach (int i in triangles)
            {
                if (i < 0 || i >= _vertices.Count)
                {
                    throw new System.ArgumentException($"Triangle index {i} is out of range for {_vertices.Count} vertices");
                }
            }
            while (_submeshes.Count <= submesh) _submeshes.Add(new List<int>());
            _submeshes[submesh] = new List<int>(triangles);
        }

        /// <summary>Fits the bounding box to the vertices.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Count == 0)
            {
                BoundsMin = BoundsMax = new Vector3(0f, 0f, 0f);
                return;
            }
            float x0 = float.MaxValue, y0 = float.MaxValue, z0 = float.MaxValue;
            float x1 = float.MinValue, y1 = float.MinValue, z1 = float.MinValue;
            foreach (var v in _vertices)
            {
                x0 = System.Math.Min(x0, v.x); y0 = System.Math.Min(y0, v.y); z0 = System.Math.Min(z0, v.z);
                x1 = System.Math.Max(x1, v.x); y1 = System.Math.Max(y1, v.y); z1 = System.Math.Max(z1, v.z);
            }
            BoundsMin = new Vector3(x0, y0, z0);
            BoundsMax = new Vector3(x1, y1, z1);
        }
    }

    /// <summary>Holds the mesh a renderer on the same object draws.</summary>
    public class MeshFilter : Component
    {
        /// <summary>The shared mesh; assigning does not copy it.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Something that would be drawn: a switch and a material.</summary>
    public class Renderer : Component
    {
        /// <summary>Whether it would be drawn.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>The material shared with every other user of it.</summary>
        public Material sharedMaterial { get; set; }
    }

    /// <summary>Draws the MeshFilter's mesh on the same object.</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Colour to text conversions.</summary>
    public static class ColorUtility
    {
        /// <summary>The colour as six upper-case hex digits, RRGGBB, each channel clamped to 0..1.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            return Texture2D.ToByte(color.r).ToString("X2") + Texture2D.ToByte(color.g).ToString("X2")
                 + Texture2D.ToByte(color.b).ToString("X2");
        }
    }
}
