// Stand-in for Unity's asset types: textures hold their pixels, sprites their texture and rect;
// nothing renders.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipChain argument is ignored in this stub; Unity builds mip levels for the texture
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        /// <summary>False once Apply(_, true) has dropped the CPU copy of the pixels.</summary>
        public bool isReadable { get; private set; } = true;

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color[Math.Max(0, newWidth * newHeight)];
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException($"Texture '{name}' is not readable.");
            }
        }

        /// <summary>Pixels row by row from the bottom left.</summary>
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("SetPixels: the array size does not match the texture size.");
            }

            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Neither Apply overload uploads anything in this stub; in Unity, Apply sends the pixels
        /// to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped in this stub, unlike Unity, where the sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Font : Object
    {
    }
}
