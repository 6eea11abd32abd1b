// Tient lieu du moteur Unity (stand-in) : les textures et les sprites. Une texture garde ses pixels
// (la première rangée en bas) ; EncodeToPNG en écrit un vrai PNG. Rien n'est envoyé à une carte
// graphique.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        protected Texture() { Resources.Inscrire(this); }
    }

    public partial class Texture2D : Texture
    {
        Color32[] _pixels;
        static Texture2D _blanche;

        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always Color32 and no mipmaps exist,
        /// unlike Unity, which builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>Une petite texture blanche, toujours la même.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_blanche != null) return _blanche;
                _blanche = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int i = 0; i < _blanche._pixels.Length; i++) _blanche._pixels[i] = new Color32(255, 255, 255, 255);
                return _blanche;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels32 : " + colors.Length + " pixels pour une texture de " + width + " × " + height + ".");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>Rien à envoyer : les pixels restent ceux posés.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public byte[] EncodeToPNG() => Png.Ecrire(width, height, _pixels);
    }

    /// <summary>Un rectangle d'une texture, avec son pivot.</summary>
    public partial class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            // Only rect is kept; the texture, pivot, pixels per unit and border are dropped,
            // whereas Unity's sprite keeps and exposes them.
            var s = new Sprite { rect = rect };
            Resources.Inscrire(s);
            return s;
        }
    }

    /// <summary>Le format PNG : signature, blocs IHDR, IDAT (zlib) et IEND, chacun avec son CRC.</summary>
    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] Table = FaireTable();

        static uint[] FaireTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        static uint Crc(byte[] octets)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in octets) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static void Gros(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Bloc(Stream s, string type, byte[] donnees)
        {
            Gros(s, (uint)donnees.Length);
            var corps = new byte[4 + donnees.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, corps, 0);
            donnees.CopyTo(corps, 4);
            s.Write(corps, 0, corps.Length);
            Gros(s, Crc(corps));
        }

        /// <summary>En RGBA 8 bits, les rangées du haut de l'image d'abord, sans filtre.</summary>
        internal static byte[] Ecrire(int l, int h, Color32[] pixels)
        {
            var compresse = new MemoryStream();
            var rangee = new byte[1 + l * 4];
            using (var z = new ZLibStream(compresse, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < l; x++)
                    {
                        Color32 p = pixels[y * l + x];
                        rangee[1 + x * 4] = p.r; rangee[2 + x * 4] = p.g; rangee[3 + x * 4] = p.b; rangee[4 + x * 4] = p.a;
                    }
                    z.Write(rangee, 0, rangee.Length);
                }
            var entete = new MemoryStream();
            Gros(entete, (uint)l);
            Gros(entete, (uint)h);
            entete.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            Bloc(png, "IHDR", entete.ToArray());
            Bloc(png, "IDAT", compresse.ToArray());
            Bloc(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
