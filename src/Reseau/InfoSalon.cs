/*
 * Carries a lobby snapshot between server and client as a flat binary record. Ecrire writes the
 * header fields and then each Engage entry, and Lire reads them back in exactly the same order and
 * widths. Any field added or reordered must therefore change both methods together. Null strings
 * go out as empty ones, so a decoded snapshot never holds null text.
 */
using System.Collections.Generic;
using System.IO;
using LanmeRex.Simulation;

namespace LanmeRex.Reseau
{
    /// <summary>Instantané d'un salon : ce dont un client a besoin pour afficher le hall ou la salle d'attente.</summary>
    public sealed class InfoSalon
    {
        /// <summary>Identifiant du joueur hôte du salon.</summary>
        public int HoteId;
        public string Code = "";
        public EtatReunion Etat;
        public int NombreCourses;
        public int IndexCourse;
        public string NomCourse = "";
        public bool Nocturne;
        public bool Privee;
        public bool ArmesEgales;
        public bool Echauffement;
        public bool Classee;
        /// <summary>Compte à rebours du départ, -1 par défaut.</summary>
        public float Compte = -1f;
        public List<Engage> Engages = new List<Engage>();

        /// <summary>
        /// Linear scan that returns the first entry with that id, or null when none matches; a
        /// later duplicate id is never returned.
        /// </summary>
        public Engage Trouver(int id)
        {
            foreach (Engage e in Engages) if (e.Id == id) return e;
            return null;
        }

        public void Ecrire(BinaryWriter w)
        {
            w.Write(Code ?? "");
            w.Write(HoteId);
            w.Write((byte)Etat);
            // Etat, NombreCourses and IndexCourse go out as one byte each, keeping only the low
            // eight bits, so 300 would be read back as 44.
            w.Write((byte)NombreCourses);
            w.Write((byte)IndexCourse);
            w.Write(NomCourse ?? "");
            w.Write(Compte);
            w.Write(Nocturne);
            w.Write(Privee);
            w.Write(ArmesEgales);
            w.Write(Echauffement);
            w.Write(Classee);
            // The entry count is a single byte, so Lire loops at most 255 times; the entries
            // follow in list order.
            w.Write((byte)Engages.Count);
            foreach (Engage e in Engages)
            {
                w.Write(e.Id);
                w.Write(e.Pseudo ?? "");
                w.Write(e.NomCheval ?? "");
                // Cheval is clamped before the cast, so -5 goes out as 0 and 300 as 255.
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, e.Cheval)));
                w.Write(e.Pret);
                w.Write(e.Connecte);
                w.Write(e.Points);
                w.Write(e.Victoires);
                w.Write(e.Gains);
                w.Write((byte)e.DernierePlace);
                w.Write((byte)e.DerniersPoints);
                w.Write(e.DernierDisqualifie);
            }
        }

        public static InfoSalon Lire(BinaryReader r)
        {
            // Each read here mirrors one write in Ecrire; reading out of order would shift every
            // later field.
            var s = new InfoSalon
            {
                Code = r.ReadString(),
                HoteId = r.ReadInt32(),
                Etat = (EtatReunion)r.ReadByte(),
                NombreCourses = r.ReadByte(),
                IndexCourse = r.ReadByte(),
                NomCourse = r.ReadString(),
                Compte = r.ReadSingle(),
                Nocturne = r.ReadBoolean(),
                Privee = r.ReadBoolean(),
                ArmesEgales = r.ReadBoolean(),
                Echauffement = r.ReadBoolean(),
                Classee = r.ReadBoolean(),
            };
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
                s.Engages.Add(new Engage
                {
                    Id = r.ReadInt32(),
                    Pseudo = r.ReadString(),
                    NomCheval = r.ReadString(),
                    Cheval = r.ReadByte(),
                    Pret = r.ReadBoolean(),
                    Connecte = r.ReadBoolean(),
                    Points = r.ReadInt32(),
                    Victoires = r.ReadInt32(),
                    Gains = r.ReadInt64(),
                    DernierePlace = r.ReadByte(),
                    DerniersPoints = r.ReadByte(),
                    DernierDisqualifie = r.ReadBoolean(),
                });
            return s;
        }
    }
}
