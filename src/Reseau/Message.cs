using System.IO;

namespace LanmeRex.Reseau
{
    /// <summary>Un message reçu, prêt à être retiré depuis le thread principal de Unity.</summary>
    public struct Message
    {
        public TypeMessage Type;
        public byte[] Donnees;

        /// <summary>
        /// Null data reads as an empty stream, so Lecteur never fails on a message without payload.
        /// </summary>
        public BinaryReader Lecteur() => new BinaryReader(new MemoryStream(Donnees ?? new byte[0]), System.Text.Encoding.UTF8);
    }
}
