// Tient lieu du moteur Unity (stand-in) : les textures et les sprites. Une texture garde ses pixels
// (la première rangée en bas) ; EncodeToPNG en écrit un vrai PNG, et un PNG de Resources se relit
// (8 bits par canal, sans entrelacement). Rien n'est envoyé à une carte graphique.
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

        internal static Texture2D DepuisPng(byte[] octets)
        {
            Color32[] pixels = Png.Lire(octets, out int l, out int h);
            var t = new Texture2D(l, h, TextureFormat.RGBA32, false);
            t._pixels = pixels;
            return t;
        }
    }

    /// <summary>Un rectangle d'une texture, avec son pivot.</summary>
    public partial class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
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

        /// <summary>Gris, gris et alpha, RGB ou RGBA en 8 bits, non entrelacé ; les filtres de rangée défaits.</summary>
        internal static Color32[] Lire(byte[] o, out int l, out int h)
        {
            l = h = 0;
            int couleur = 0, i = Signature.Length;
            var idat = new MemoryStream();
            while (i + 8 <= o.Length)
            {
                int n = (o[i] << 24) | (o[i + 1] << 16) | (o[i + 2] << 8) | o[i + 3];
                string type = Encoding.ASCII.GetString(o, i + 4, 4);
                if (type == "IHDR")
                {
                    l = (o[i + 8] << 24) | (o[i + 9] << 16) | (o[i + 10] << 8) | o[i + 11];
                    h = (o[i + 12] << 24) | (o[i + 13] << 16) | (o[i + 14] << 8) | o[i + 15];
                    couleur = o[i + 17];
                    if (o[i + 16] != 8 || o[i + 20] != 0) throw new NotSupportedException("PNG : seuls les 8 bits par canal non entrelacés se lisent.");
                }
                else if (type == "IDAT") idat.Write(o, i + 8, n);
                i += 12 + n;
            }
            int canaux = couleur == 0 ? 1 : couleur == 4 ? 2 : couleur == 2 ? 3 : couleur == 6 ? 4 : 0;
            if (canaux == 0) throw new NotSupportedException("PNG : type de couleur " + couleur + " non lu.");
            idat.Position = 0;
            var brut = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(brut);
            byte[] d = brut.ToArray();
            int pas = l * canaux;
            var avant = new byte[pas];
            var pixels = new Color32[l * h];
            for (int y = 0; y < h; y++)
            {
                int filtre = d[y * (pas + 1)];
                var ligne = new byte[pas];
                Array.Copy(d, y * (pas + 1) + 1, ligne, 0, pas);
                for (int x = 0; x < pas; x++)
                {
                    int a = x >= canaux ? ligne[x - canaux] : 0, b = avant[x], c = x >= canaux ? avant[x - canaux] : 0;
                    int pred = filtre == 1 ? a : filtre == 2 ? b : filtre == 3 ? (a + b) / 2 : filtre == 4 ? Paeth(a, b, c) : 0;
                    ligne[x] = (byte)(ligne[x] + pred);
                }
                for (int x = 0; x < l; x++)
                {
                    int k = x * canaux;
                    byte g = ligne[k];
                    pixels[(h - 1 - y) * l + x] = canaux == 1 ? new Color32(g, g, g, 255)
                        : canaux == 2 ? new Color32(g, g, g, ligne[k + 1])
                        : new Color32(g, ligne[k + 1], ligne[k + 2], canaux == 4 ? ligne[k + 3] : (byte)255);
                }
                avant = ligne;
            }
            return pixels;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
