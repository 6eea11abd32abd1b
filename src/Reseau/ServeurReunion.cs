using System.Collections.Generic;
using System.IO;

namespace LanmeRex.Reseau
{
    // Une course de la réunion, décrite pour les clients.
    public sealed class InfoCourse
    {
        public int Index;
        public int NombreCourses;
        public string Nom = "";
        public string Hippodrome = "";
        public double Distance;
        public bool Volte;
        public long Allocation;
        public int Graine;
        public bool Nocturne;
        public List<PartantInfo> Partants = new List<PartantInfo>();
        public bool Monte;

        /// <summary>
        /// The field order here must match Lire exactly, since the stream carries no tags or
        /// lengths per field. Index, NombreCourses and the runner count are cast to a byte, so they
        /// wrap above 255 instead of being clamped. Distance and Cote lose precision when narrowed
        /// to float.
        /// </summary>
        public void Ecrire(BinaryWriter w)
        {
            w.Write((byte)Index);
            w.Write((byte)NombreCourses);
            // Null strings are written as empty strings, since BinaryWriter.Write(string) throws
            // on null. The reader therefore never yields null.
            w.Write(Nom ?? "");
            w.Write(Hippodrome ?? "");
            w.Write((float)Distance);
            w.Write(Volte);
            w.Write(Allocation);
            w.Write(Graine);
            w.Write(Nocturne);
            w.Write(Monte);
            // The runner count shares the same byte limit. With more than 255 runners, the written
            // count wraps while every runner is still written, and the reader then falls out of
            // step with the stream.
            w.Write((byte)Partants.Count);
            foreach (PartantInfo p in Partants)
            {
                w.Write((byte)p.Numero);
                w.Write(p.Nom ?? "");
                w.Write(p.JoueurId);
                w.Write((byte)p.Casaque);
                w.Write((byte)p.Toque);
                w.Write((byte)p.Robe);
                w.Write(p.Tenue);
                w.Write((float)p.Cote);
            }
        }

        public static InfoCourse Lire(BinaryReader r)
        {
            var c = new InfoCourse
            {
                Index = r.ReadByte(),
                NombreCourses = r.ReadByte(),
                Nom = r.ReadString(),
                Hippodrome = r.ReadString(),
                Distance = r.ReadSingle(),
                Volte = r.ReadBoolean(),
                Allocation = r.ReadInt64(),
                Graine = r.ReadInt32(),
                Nocturne = r.ReadBoolean(),
                Monte = r.ReadBoolean()
            };
            // The reader trusts the count byte. A truncated stream throws EndOfStreamException and
            // yields no partial object.
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                c.Partants.Add(new PartantInfo
                {
                    Numero = r.ReadByte(),
                    Nom = r.ReadString(),
                    JoueurId = r.ReadInt32(),
                    Casaque = r.ReadByte(),
                    Toque = r.ReadByte(),
                    Robe = r.ReadByte(),
                    Tenue = r.ReadInt32(),
                    Cote = r.ReadSingle()
                });
            }
            return c;
        }
    }

    // Une réunion ouverte, telle que le serveur la décrit.
    public sealed class ReunionOuverte
    {
        public string Code = "";
        public string Hote = "";
        public int Joueurs;
        public int Courses;
        public bool Nocturne;
        public bool EnCours;

        public static void EcrireListe(BinaryWriter w, List<ReunionOuverte> liste)
        {
            // Lists are capped at 255 entries because the count is one byte. Entries beyond the
            // first 255 are never sent. An empty list writes a single zero byte.
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                ReunionOuverte r = liste[i];
                w.Write(r.Code ?? "");
                w.Write(r.Hote ?? "");
                // Joueurs and Courses are capped at 255 rather than wrapped. Negative values are
                // not raised to 0, so they wrap when cast.
                w.Write((byte)System.Math.Min(255, r.Joueurs));
                w.Write((byte)System.Math.Min(255, r.Courses));
                w.Write(r.Nocturne);
                w.Write(r.EnCours);
            }
        }

        public static List<ReunionOuverte> LireListe(BinaryReader r)
        {
            var liste = new List<ReunionOuverte>();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                liste.Add(new ReunionOuverte
                {
                    Code = r.ReadString(),
                    Hote = r.ReadString(),
                    Joueurs = r.ReadByte(),
                    Courses = r.ReadByte(),
                    Nocturne = r.ReadBoolean(),
                    EnCours = r.ReadBoolean()
                });
            }
            return liste;
        }
    }

    // Une ligne de classement général (un joueur, classé par points).
    public sealed class LigneClassementGeneral
    {
        public string Pseudo = "";
        public int Points;
        public int Championnats;
        public int Victoires;
        public int Courses;
        public int Reunions;

        public static void EcrireListe(BinaryWriter w, List<LigneClassementGeneral> liste)
        {
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                LigneClassementGeneral l = liste[i];
                w.Write(l.Pseudo ?? "");
                w.Write(l.Points);
                w.Write(l.Championnats);
                w.Write(l.Victoires);
                w.Write(l.Courses);
                w.Write(l.Reunions);
            }
        }

        public static List<LigneClassementGeneral> LireListe(BinaryReader r)
        {
            var liste = new List<LigneClassementGeneral>();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                liste.Add(new LigneClassementGeneral
                {
                    Pseudo = r.ReadString(),
                    Points = r.ReadInt32(),
                    Championnats = r.ReadInt32(),
                    Victoires = r.ReadInt32(),
                    Courses = r.ReadInt32(),
                    Reunions = r.ReadInt32()
                });
            }
            return liste;
        }
    }

    // Une ligne du classement des joueurs.
    public sealed class LigneClassementJoueur
    {
        public string Pseudo = "";
        public float Note;
        public int Courses;
        public int Victoires;
        public int Podiums;
        public int Points;
        public int Championnats;
        public int Reunions;

        public static void EcrireListe(BinaryWriter w, List<LigneClassementJoueur> liste)
        {
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                LigneClassementJoueur l = liste[i];
                w.Write(l.Pseudo ?? "");
                w.Write(l.Note);
                w.Write(l.Courses);
                w.Write(l.Victoires);
                w.Write(l.Podiums);
                w.Write(l.Points);
                w.Write(l.Championnats);
                w.Write(l.Reunions);
            }
        }

        public static List<LigneClassementJoueur> LireListe(BinaryReader r)
        {
            var liste = new List<LigneClassementJoueur>();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                liste.Add(new LigneClassementJoueur
                {
                    Pseudo = r.ReadString(),
                    Note = r.ReadSingle(),
                    Courses = r.ReadInt32(),
                    Victoires = r.ReadInt32(),
                    Podiums = r.ReadInt32(),
                    Points = r.ReadInt32(),
                    Championnats = r.ReadInt32(),
                    Reunions = r.ReadInt32()
                });
            }
            return liste;
        }
    }

    // Une ligne d'un record de parcours.
    public sealed class LigneRecord
    {
        public string Parcours = "";
        public int Rang;
        public string Pseudo = "";
        public string Cheval = "";
        public float Reduction;
        public string Date = "";

        public static void EcrireListe(BinaryWriter w, List<LigneRecord> liste)
        {
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                LigneRecord l = liste[i];
                w.Write(l.Parcours ?? "");
                // Rang is clamped to 0..255 in both directions, so a negative rank arrives as 0.
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, l.Rang)));
                w.Write(l.Pseudo ?? "");
                w.Write(l.Cheval ?? "");
                w.Write(l.Reduction);
                w.Write(l.Date ?? "");
            }
        }

        public static List<LigneRecord> LireListe(BinaryReader r)
        {
            var liste = new List<LigneRecord>();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                liste.Add(new LigneRecord
                {
                    Parcours = r.ReadString(),
                    Rang = r.ReadByte(),
                    Pseudo = r.ReadString(),
                    Cheval = r.ReadString(),
                    Reduction = r.ReadSingle(),
                    Date = r.ReadString()
                });
            }
            return liste;
        }
    }

    // L'instant d'une course en cours : de quoi recaler un client qui la rejoint
    // sur l'état de la simulation.
    public sealed class InstantCourse
    {
        public double Horloge;
        public EtatCoureur[] Coureurs = new EtatCoureur[0];
        public Simulation.PhaseCourse Phase;
        public float CarX;
        public float CarV;
        public float TempsCourse;
        public float Echauffement;

        public static InstantCourse Prendre(Simulation.SeanceCourse s)
        {
            Simulation.Course c = s.Course;
            var inst = new InstantCourse
            {
                Horloge = s.Horloge,
                Phase = s.Phase,
                CarX = s.Depart != null ? (float)s.Depart.CarX : 0f,
                CarV = s.Depart != null ? (float)s.Depart.V : 0f,
                TempsCourse = (float)c.Temps,
                Echauffement = (float)s.EchauffementReste,
                Coureurs = new EtatCoureur[c.Coureurs.Count]
            };
            for (int i = 0; i < c.Coureurs.Count; i++)
            {
                Simulation.Coureur r = c.Coureurs[i];
                // The bit positions in Drapeaux and Drapeaux2 must stay identical to the masks
                // tested in Appliquer. Moving a bit in only one place silently swaps two states on
                // the client.
                byte d = 0;
                if (r.RetenirTenu) d |= 1;
                if (r.Abrite) d |= 2;
                if (r.NezAuVent) d |= 4;
                if (r.Enferme) d |= 8;
                if (r.Recupere) d |= 16;
                if (r.Disqualifie) d |= 32;
                // Only whether Faute is positive is sent. Appliquer restores it as 1, so the
                // magnitude is lost.
                if (r.Faute > 0) d |= 64;
                if (r.EnEpaisseur) d |= 128;
                byte d2 = 0;
                // Desuni, Reprise, Aspiration and Froid travel as a single bit each. The client
                // rebuilds fixed values from these bits (0.5, 1, 1, 0.5), not the server's values.
                if (r.Desuni > 0) d2 |= 1;
                if (r.Reprise > 0) d2 |= 2;
                if (r.Rythme) d2 |= 4;
                if (r.Aspiration > 0) d2 |= 8;
                if (r.Froid > 0) d2 |= 16;
                if (r.BienEchauffe) d2 |= 32;
                if (r.Echauffe) d2 |= 64;
                inst.Coureurs[i] = new EtatCoureur
                {
                    X = (float)r.X,
                    Lat = (float)r.Lat,
                    LatCible = (float)r.LatCible,
                    V = (float)r.V,
                    Phase = (float)r.Phase,
                    Fini = (float)r.Fini,
                    Souffle = Octet(r.StaminaMax > 0 ? r.Stamina / r.StaminaMax : 0),
                    Risque = Octet(r.RisqueFaute),
                    Allure = (byte)System.Math.Max(0, System.Math.Min(4, r.Allure)),
                    Mode = (byte)r.ModeCourse,
                    Fautes = (byte)System.Math.Min(255, r.Fautes),
                    FautesDepart = (byte)System.Math.Min(255, r.FautesDepart),
                    Place = (sbyte)System.Math.Max(-1, System.Math.Min(127, r.Place)),
                    Drapeaux = d,
                    Reserve = Octet(r.Reserve / 100.0),
                    Fatigue = Octet(r.Fatigue),
                    Foulees = (byte)System.Math.Min(255, System.Math.Round(r.FouleesGalop * 20.0)),
                    Motif = (byte)System.Math.Max(0, System.Math.Min(255, r.MotifDisqualification)),
                    Moral = Octet(r.Moral / 100.0),
                    Contact = Octet(r.Contact),
                    Accrochages = (byte)System.Math.Min(255, r.Accrochages),
                    Frottement = Octet(r.Frottement / 100.0),
                    Drapeaux2 = d2,
                    Elan = Octet(r.Elan),
                    Chaleur = Octet(r.Chaleur / 100.0)
                };
            }
            return inst;
        }

        /// <summary>
        /// Pack a fraction into a byte. The input is clamped to [0,1] and then scaled to 0..255.
        /// For example, 0.5 becomes round(127.5) = 128, which decodes as 128/255 ≈ 0.502. Because
        /// of this, a rejoining client sees gauges shifted by up to about 0.2 %.
        /// </summary>
        private static byte Octet(double fraction)
        {
            return (byte)System.Math.Round(System.Math.Max(0, System.Math.Min(1, fraction)) * 255.0);
        }

        // Recale un coureur de la simulation initiale sur son état reçu du serveur.
        public static void Appliquer(EtatCoureur e, Simulation.Coureur r)
        {
            // StaminaMax is forced to 100 because only the ratio Stamina/StaminaMax was sent.
            // Stamina is then rebuilt on that 100 scale.
            r.StaminaMax = 100;
            r.Stamina = e.Souffle / 255.0 * 100.0;
            r.RisqueFaute = e.Risque / 255.0;
            r.Allure = e.Allure;
            r.ModeCourse = (Simulation.Mode)e.Mode;
            r.Fautes = e.Fautes;
            r.FautesDepart = e.FautesDepart;
            r.Place = e.Place;
            r.Fini = e.Fini;
            r.LatCible = e.LatCible;
            r.RetenirTenu = (e.Drapeaux & 1) != 0;
            r.Abrite = (e.Drapeaux & 2) != 0;
            r.NezAuVent = (e.Drapeaux & 4) != 0;
            r.Enferme = (e.Drapeaux & 8) != 0;
            r.Recupere = (e.Drapeaux & 16) != 0;
            r.Disqualifie = (e.Drapeaux & 32) != 0;
            r.Faute = (e.Drapeaux & 64) != 0 ? 1 : 0;
            r.Reserve = e.Reserve / 255.0 * 100.0;
            r.Fatigue = e.Fatigue / 255.0;
            r.FouleesGalop = e.Foulees / 20.0;
            r.MotifDisqualification = e.Motif;
            r.Moral = e.Moral / 255.0 * 100.0;
            r.Contact = e.Contact / 255.0;
            r.Accrochages = e.Accrochages;
            r.Frottement = e.Frottement / 255.0 * 100.0;
            r.EnEpaisseur = (e.Drapeaux & 128) != 0;
            r.Desuni = (e.Drapeaux2 & 1) != 0 ? 0.5 : 0;
            r.Reprise = (e.Drapeaux2 & 2) != 0 ? 1 : 0;
            r.Rythme = (e.Drapeaux2 & 4) != 0;
            r.Aspiration = (e.Drapeaux2 & 8) != 0 ? 1 : 0;
            r.Elan = e.Elan / 255.0;
            r.Chaleur = e.Chaleur / 255.0 * 100.0;
            r.Froid = (e.Drapeaux2 & 16) != 0 ? 0.5 : 0;
            r.BienEchauffe = (e.Drapeaux2 & 32) != 0;
            r.Echauffe = (e.Drapeaux2 & 64) != 0;
        }

        public void Ecrire(BinaryWriter w)
        {
            w.Write(Horloge);
            // Phase is sent as a byte. This assumes PhaseCourse has fewer than 256 values, and
            // Lire casts it back without any range check.
            w.Write((byte)Phase);
            w.Write(CarX);
            w.Write(CarV);
            w.Write(TempsCourse);
            w.Write(Echauffement);
            // The coureur count is cast to a byte with no clamp, while every element is still
            // written. More than 255 coureurs would desynchronise the reader.
            w.Write((byte)Coureurs.Length);
            // The field order and types must mirror Lire. Place is the only signed byte, so it has
            // to be read with ReadSByte for -1 to survive.
            foreach (EtatCoureur e in Coureurs)
            {
                w.Write(e.X);
                w.Write(e.Lat);
                w.Write(e.LatCible);
                w.Write(e.V);
                w.Write(e.Phase);
                w.Write(e.Fini);
                w.Write(e.Souffle);
                w.Write(e.Risque);
                w.Write(e.Allure);
                w.Write(e.Mode);
                w.Write(e.Fautes);
                w.Write(e.FautesDepart);
                w.Write(e.Drapeaux);
                w.Write(e.Place);
                w.Write(e.Reserve);
                w.Write(e.Fatigue);
                w.Write(e.Foulees);
                w.Write(e.Motif);
                w.Write(e.Moral);
                w.Write(e.Contact);
                w.Write(e.Accrochages);
                w.Write(e.Frottement);
                w.Write(e.Drapeaux2);
                w.Write(e.Elan);
                w.Write(e.Chaleur);
            }
        }

        public static InstantCourse Lire(BinaryReader r)
        {
            var inst = new InstantCourse
            {
                Horloge = r.ReadDouble(),
                Phase = (Simulation.PhaseCourse)r.ReadByte(),
                CarX = r.ReadSingle(),
                CarV = r.ReadSingle(),
                TempsCourse = r.ReadSingle(),
                Echauffement = r.ReadSingle()
            };
            int n = r.ReadByte();
            inst.Coureurs = new EtatCoureur[n];
            for (int i = 0; i < n; i++)
            {
                inst.Coureurs[i] = new EtatCoureur
                {
                    X = r.ReadSingle(),
                    Lat = r.ReadSingle(),
                    LatCible = r.ReadSingle(),
                    V = r.ReadSingle(),
                    Phase = r.ReadSingle(),
                    Fini = r.ReadSingle(),
                    Souffle = r.ReadByte(),
                    Risque = r.ReadByte(),
                    Allure = r.ReadByte(),
                    Mode = r.ReadByte(),
                    Fautes = r.ReadByte(),
                    FautesDepart = r.ReadByte(),
                    Drapeaux = r.ReadByte(),
                    Place = r.ReadSByte(),
                    Reserve = r.ReadByte(),
                    Fatigue = r.ReadByte(),
                    Foulees = r.ReadByte(),
                    Motif = r.ReadByte(),
                    Moral = r.ReadByte(),
                    Contact = r.ReadByte(),
                    Accrochages = r.ReadByte(),
                    Frottement = r.ReadByte(),
                    Drapeaux2 = r.ReadByte(),
                    Elan = r.ReadByte(),
                    Chaleur = r.ReadByte()
                };
            }
            return inst;
        }
    }
}
