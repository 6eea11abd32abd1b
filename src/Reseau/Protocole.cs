using System.IO;
using LanmeRex.Simulation;

namespace LanmeRex.Reseau
{
    public static class Protocole
    {
        /// <summary>Version du protocole. Un écart de version, client ou serveur, refuse la
        /// connexion plutôt que de produire une course différente d'un équipement à l'autre.</summary>
        public const int Version = 14;
        /// <summary>
        /// Port used when no other is given.
        /// </summary>
        public const int PortParDefaut = 7777;

        /// <summary>Taille maximale d'un paquet reçu. Au-delà, on coupe la liaison :
        /// rien de légitime n'approche ce plafond, et un pair qui annoncerait un
        /// paquet géant ne passerait pas.</summary>
        public const int TailleMax = 262_144;

        /// <summary>Plafond plus strict que <see cref="TailleMax"/> pour les paquets d'un joueur.</summary>
        public const int TailleMaxDuJoueur = 4096;
        public const int JoueursMax = 16;

        /// <summary>Construit un paquet prêt à l'emploi : préfixe de longueur, type, puis données.</summary>
        public static byte[] Emballer(TypeMessage type, System.Action<BinaryWriter> ecrire)
        {
            var flux = new MemoryStream();
            var w = new BinaryWriter(flux, System.Text.Encoding.UTF8);

            // Placeholder Int32 overwritten once the packet size is known.
            w.Write(0);              // emplacement du préfixe, écrit à la fin
            w.Write((byte)type);
            ecrire?.Invoke(w);
            w.Flush();

            byte[] paquet = flux.ToArray();
            // The length counts the type byte plus data, not the 4 prefix bytes: an empty Quitter
            // is length 1.
            int longueur = paquet.Length - 4;
            // Little-endian, matching what Liaison.Lire reassembles.
            paquet[0] = (byte)longueur;
            paquet[1] = (byte)(longueur >> 8);
            paquet[2] = (byte)(longueur >> 16);
            paquet[3] = (byte)(longueur >> 24);
            return paquet;
        }

        /// <summary>Pseudo d'un joueur : retire caractères de contrôle et espaces de bord,
        /// borne la longueur. Un pseudo vide devient « Joueur n ».</summary>
        public static string Pseudo(string brut, int id)
        {
            var sortie = new System.Text.StringBuilder();
            if (brut != null)
            {
                string t = brut.Trim();
                for (int i = 0; i < t.Length; i++)
                {
                    char c = t[i];
                    // The name is capped at JoueursMax characters, i.e. 16.
                    if (!char.IsControl(c) && sortie.Length < JoueursMax) sortie.Append(c);
                }
            }
            // Null, blank or all-control input gives "Joueur " followed by the id.
            return sortie.Length > 0 ? sortie.ToString() : "Joueur " + id;
        }

        public static void EcrireCommande(BinaryWriter w, CommandeDriver c)
        {
            // Only the sign of speed and direction travels, so they arrive as -1, 0 or 1.
            w.Write((sbyte)System.Math.Sign(c.Allure));
            w.Write((sbyte)System.Math.Sign(c.Direction));
            w.Write(c.Attaque);
            w.Write(c.Retenir);
            w.Write(c.Oreilles);
            // Sprint clamped to 0–1 then quantised to 256 steps; 0.5 goes as 128 and comes back as
            // about 0.502.
            w.Write((byte)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, c.Sprint)) * 255f));
        }

        public static CommandeDriver LireCommande(BinaryReader r) => new CommandeDriver
        {
            Allure = r.ReadSByte(),
            Direction = r.ReadSByte(),
            Attaque = r.ReadBoolean(),
            Retenir = r.ReadBoolean(),
            Oreilles = r.ReadBoolean(),
            Sprint = r.ReadByte() / 255f,
        };
    }
}
