// Stand-in for Unity's textures (UnityEngine.Texture, Texture2D, RenderTexture, ImageConversion, Sprite and their enums; the engine cannot be had here): real pixel buffers, nothing is drawn.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        RGB565 = 7,
        R16 = 9,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        RG16 = 62,
        R8 = 63,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        ARGBFloat = 11,
        DefaultHDR = 9,
    }

    public enum FilterMode
    {
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    // Pixels are kept as Color, row 0 at the bottom as in Unity; 8-bit formats round to bytes.
    public abstract class Texture : Object
    {
        internal Color[] Pixels = Array.Empty<Color>();
        int _width, _height;

        public virtual int width
        {
            get => _width;
            set => _width = value;
        }

        public virtual int height
        {
            get => _height;
            set => _height = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture size must not be negative");
            _width = w;
            _height = h;
            Pixels = new Color[w * h];
        }

        internal virtual bool EightBit => true;

        internal Color Store(Color c) => EightBit ? (Color)(Color32)c : c;

        internal int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    return ((v % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int period = size * 2;
                    int m = ((v % period) + period) % period;
                    return m < size ? m : period - 1 - m;
                default:
                    return v < 0 ? 0 : v >= size ? size - 1 : v;
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat _format;
        bool _mipChain;
        bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _format = textureFormat;
            _mipChain = mipChain;
            isLinear = linear;
            name = "";
            Allocate(width, height);
        }
        public bool isLinear { get; }
        public override int width { get => base.width; set => throw new InvalidOperationException("Texture2D width is read-only; use Reinitialize"); }
        public override int height { get => base.height; set => throw new InvalidOperationException("Texture2D height is read-only; use Reinitialize"); }

        /// <summary>
        /// Here R16 and RGB565 round to 8 bits per channel, and the half formats keep full float
        /// precision. Unity stores R16 at 16 bits, RGB565 at 5, 6 and 5 bits, and half formats as
        /// 16-bit floats.
        /// </summary>
        internal override bool EightBit => _format switch
        {
            TextureFormat.RHalf or TextureFormat.RGHalf or TextureFormat.RGBAHalf or TextureFormat.RFloat
                or TextureFormat.RGFloat or TextureFormat.RGBAFloat => false,
            _ => true,
        };

        void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }

        Color Convert(Color c) => _format switch
        {
            TextureFormat.RGB24 or TextureFormat.RGB565 => new Color(c.r, c.g, c.b, 1f),
            TextureFormat.Alpha8 => new Color(0f, 0f, 0f, c.a),
            TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RFloat => new Color(c.r, 0f, 0f, 1f),
            TextureFormat.RG16 or TextureFormat.RGHalf or TextureFormat.RGFloat => new Color(c.r, c.g, 0f, 1f),
            _ => c,
        };

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (width == 0 || height == 0) return default;
            return Pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("SetPixels: the array is smaller than the block");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    Pixels[(y + row) * width + x + col] = Store(Convert(colors[row * blockWidth + col]));
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = Pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < Pixels.Length)
                throw new ArgumentException("SetPixels32: the array is smaller than the texture");
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = Store(Convert(colors[i]));
        }

        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > width || y + h > height)
                throw new ArgumentException($"Texture block ({x},{y},{w},{h}) is outside the {width}x{height} texture");
        }

        // Nothing is uploaded: the buffer is the texture.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only readability changes, and updateMipmaps is ignored. Unity builds the mip levels
            // of a texture made with a mip chain, but this stub never makes any.
            if (makeNoLongerReadable) _readable = false;
        }

        // Copies from the active RenderTexture's buffer; with none active (the screen) nothing is copied.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var from = RenderTexture.active;
            if (from == null || from.Pixels.Length == 0) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int row = 0; row < sh; row++)
                for (int col = 0; col < sw; col++)
                {
                    int fx = sx + col, fy = sy + row, tx = destX + col, ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    Pixels[ty * width + tx] = Store(Convert(from.Pixels[fy * from.width + fx]));
                }
        }

        internal void LoadDecoded(int w, int h, byte[] rgbaTopDown, TextureFormat newFormat)
        {
            _format = newFormat;
            Allocate(w, h);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4; // the image's top row becomes Unity's last row
                for (int x = 0; x < w; x++, src += 4)
                    Pixels[y * w + x] = Convert(new Color32(rgbaTopDown[src], rgbaTopDown[src + 1], rgbaTopDown[src + 2], rgbaTopDown[src + 3]));
            }
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_active;
        bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
            name = "";
        }

        public static RenderTexture active
        {
            get => s_active;
            set => s_active = value;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        internal override bool EightBit => format != RenderTextureFormat.ARGBHalf && format != RenderTextureFormat.ARGBFloat
            && format != RenderTextureFormat.DefaultHDR;

        public bool Create()
        {
            // This always reports success, whereas Unity returns false when the render texture
            // cannot be created.
            if (!_created || Pixels.Length != width * height) Allocate(width, height);
            _created = true;
            return true;
        }

        // A render target is made on first use, as Unity does.
        internal Color[] Buffer()
        {
            if (!_created) Create();
            return Pixels;
        }

        internal void Fill(Color c)
        {
            var buffer = Buffer();
            var stored = Store(c);
            for (int i = 0; i < buffer.Length; i++) buffer[i] = stored;
        }
    }

    public static class ImageConversion
    {
        // PNG or JPEG only, as in Unity; the texture takes the image's size.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpeg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.LoadDecoded(image.Width, image.Height, image.Data, png ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; } // in pixels, as in Unity
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);

        // pivot is given as a fraction of the rect, as in Unity.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // extrude is ignored because no sprite mesh is generated here. Unity pads the mesh it
            // builds by that many pixels.
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Sprite.Create: the rect lies outside the texture");
            return new Sprite
            {
                name = "",
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                meshType = meshType,
            };
        }
    }
}
