/*
 * Runs a multiplayer race-meeting server and defines the binary records it exchanges with clients.
 * An accept thread inspects each new connection, upgrades browser connections to WebSocket, and
 * queues a Joueur. The single game thread drains that queue, handles each player's received
 * messages and advances every room at the fixed simulation step. A room moves from lobby to race,
 * then between races, until it is finished, and it broadcasts lobby, draw, race-start and snapshot
 * messages to its members along the way. Rankings and track records are kept in memory and only
 * the game thread touches them. Every Ecrire or EcrireListe writes its fields in exactly the order
 * that the matching Lire or LireListe reads them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanmeRex.Simulation;

namespace LanmeRex.Reseau
{
    // Une course de la réunion, décrite pour les clients.
    public sealed class InfoCourse
    {
        /// <summary>
        /// Position of this race in the meeting, starting at 0; it travels as one byte, so only
        /// values from 0 to 255 survive the cast.
        /// </summary>
        public int Index;
        public int NombreCourses;
        public string Nom = "";
        public string Hippodrome = "";
        /// <summary>
        /// Kept as a double here but sent as a float, so a reader may see a slightly rounded
        /// distance.
        /// </summary>
        public double Distance;
        public bool Volte;
        public long Allocation;
        public int Graine;
        public bool Nocturne;
        /// <summary>
        /// Runners in session order; JoueurId is 0 for a runner that no player drives (see
        /// Decrire).
        /// </summary>
        public List<PartantInfo> Partants = new List<PartantInfo>();
        public bool Monte;

        /// <summary>
        /// Writes the header and then one record per runner. Index, NombreCourses, the runner count
        /// and each runner's small fields are cast to byte, which keeps only the low 8 bits, so
        /// every one of them must stay between 0 and 255. Null strings go out as empty strings, so
        /// Lire never has to handle null.
        /// </summary>
        public void Ecrire(BinaryWriter w)
        {
            w.Write((byte)Index);
            w.Write((byte)NombreCourses);
            w.Write(Nom ?? "");
            w.Write(Hippodrome ?? "");
            w.Write((float)Distance);
            w.Write(Volte);
            w.Write(Allocation);
            w.Write(Graine);
            w.Write(Nocturne);
            w.Write(Monte);
            // The runner count comes before the runner records so that Lire knows how many records
            // follow; more than 255 runners would wrap around and break the stream.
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

        /// <summary>
        /// Reads the fields in the same order Ecrire wrote them; any change to one side has to be
        /// made to the other, or every field after the change is misread.
        /// </summary>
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
            // The runner count is read as an unsigned byte, so n is between 0 and 255, and a count
            // of 0 gives an empty Partants list.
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

        /// <summary>
        /// Writes at most 255 rooms, after a count byte. The player and race counts are clamped to
        /// 255 so they fit their byte instead of wrapping; for example, 300 players are sent as
        /// 255.
        /// </summary>
        public static void EcrireListe(BinaryWriter w, List<ReunionOuverte> liste)
        {
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                ReunionOuverte r = liste[i];
                w.Write(r.Code ?? "");
                w.Write(r.Hote ?? "");
                w.Write((byte)System.Math.Min(255, r.Joueurs));
                w.Write((byte)System.Math.Min(255, r.Courses));
                w.Write(r.Nocturne);
                w.Write(r.EnCours);
            }
        }

        /// <summary>
        /// Mirror of EcrireListe; the string fields come back as they were written, with an empty
        /// string standing in wherever the writer had null.
        /// </summary>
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

        /// <summary>
        /// Sends only the first 255 rows, so the caller has to sort the list first if it wants the
        /// top rows kept (EnvoyerListes sorts by Points). The counters go out as full 32-bit
        /// integers.
        /// </summary>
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

        /// <summary>
        /// Reads a count byte and then that many rows, in the field order EcrireListe used.
        /// </summary>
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
        /// <summary>
        /// Running average from 0 to 100 of each race's placing score, kept up to date by
        /// Resultats.
        /// </summary>
        public float Note;
        public int Courses;
        public int Victoires;
        public int Podiums;
        public int Points;
        public int Championnats;
        public int Reunions;

        /// <summary>
        /// Same layout rule as the other lists: a count byte, then at most 255 rows, with Note
        /// written as a float.
        /// </summary>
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
        /// <summary>
        /// Seconds per kilometre, computed in Records from the finishing time and the distance; a
        /// lower value is a better record.
        /// </summary>
        public float Reduction;
        /// <summary>
        /// A day/month/year text written by Records when the line is set or improved.
        /// </summary>
        public string Date = "";

        public static void EcrireListe(BinaryWriter w, List<LigneRecord> liste)
        {
            int n = System.Math.Min(255, liste.Count);
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                LigneRecord l = liste[i];
                w.Write(l.Parcours ?? "");
                // Rang is clamped to between 0 and 255 before the byte cast, so a negative rank
                // goes out as 0 and not as a wrapped value.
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
        /// <summary>
        /// Session clock at the moment of the snapshot, sent as a double and not squeezed into a
        /// byte or float like the other values.
        /// </summary>
        public double Horloge;
        /// <summary>
        /// One entry per runner, in the same order as the session's Course.Coureurs.
        /// </summary>
        public EtatCoureur[] Coureurs = new EtatCoureur[0];
        public Simulation.PhaseCourse Phase;
        public float CarX;
        public float CarV;
        public float TempsCourse;
        public float Echauffement;

        /// <summary>
        /// Captures a running session. Positions and speeds go out as floats, gauges are squeezed
        /// into one byte each through Octet, and boolean or counter states are packed as bit flags
        /// into Drapeaux and Drapeaux2. When there is no Depart object, the start car's position
        /// and speed go out as 0.
        /// </summary>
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
                // First flag byte: each runner condition sets its own EtatCoureur bit, and
                // Appliquer tests the same bits to restore them.
                byte d = 0;
                if (r.RetenirTenu) d |= EtatCoureur.RetenirTenu;
                if (r.Abrite) d |= EtatCoureur.Abrite;
                if (r.NezAuVent) d |= EtatCoureur.NezAuVent;
                if (r.Enferme) d |= EtatCoureur.Enferme;
                if (r.Recupere) d |= EtatCoureur.Recupere;
                if (r.Disqualifie) d |= EtatCoureur.Disqualifie;
                // Any positive Faute value counts as galloping, and only that yes/no survives;
                // Appliquer restores it as exactly 1.
                if (r.Faute > 0) d |= EtatCoureur.AuGalop;
                if (r.EnEpaisseur) d |= EtatCoureur.EnEpaisseur;
                // Second flag byte, for counters that only travel as on/off: a positive Desuni,
                // Reprise, Aspiration or Froid sets a bit, and its magnitude is lost.
                byte d2 = 0;
                if (r.Desuni > 0) d2 |= EtatCoureur.Desuni;
                if (r.Reprise > 0) d2 |= EtatCoureur.Reprise;
                if (r.Rythme) d2 |= EtatCoureur.Rythme;
                if (r.Aspiration > 0) d2 |= EtatCoureur.Aspiration;
                if (r.Froid > 0) d2 |= EtatCoureur.Froid;
                if (r.BienEchauffe) d2 |= EtatCoureur.BienEchauffe;
                if (r.Echauffe) d2 |= EtatCoureur.Echauffe;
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
        /// Clamps the value to between 0 and 1, scales it to 0–255 and rounds. For example, 1.3
        /// gives 255, -0.2 gives 0, and 0.5 gives 127.5, which Math.Round sends to the even 128.
        /// </summary>
        private static byte Octet(double fraction)
        {
            return (byte)System.Math.Round(System.Math.Max(0, System.Math.Min(1, fraction)) * 255.0);
        }

        // Recale un coureur de la simulation initiale sur son état reçu du serveur.
        public static void Appliquer(EtatCoureur e, Simulation.Coureur r)
        {
            // The maximum is set to 100 so that stamina can be rebuilt as a percentage: the byte
            // 191 becomes 191 / 255 × 100 ≈ 74.9. X, Lat, V and Phase are not set by this method.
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
            r.RetenirTenu = (e.Drapeaux & EtatCoureur.RetenirTenu) != 0;
            r.Abrite = (e.Drapeaux & EtatCoureur.Abrite) != 0;
            r.NezAuVent = (e.Drapeaux & EtatCoureur.NezAuVent) != 0;
            r.Enferme = (e.Drapeaux & EtatCoureur.Enferme) != 0;
            r.Recupere = (e.Drapeaux & EtatCoureur.Recupere) != 0;
            r.Disqualifie = (e.Drapeaux & EtatCoureur.Disqualifie) != 0;
            // Counters that travelled as a single bit come back as fixed values here: 1 for Faute,
            // Reprise and Aspiration, and 0.5 for Desuni and Froid.
            r.Faute = (e.Drapeaux & EtatCoureur.AuGalop) != 0 ? 1 : 0;
            r.Reserve = e.Reserve / 255.0 * 100.0;
            r.Fatigue = e.Fatigue / 255.0;
            r.FouleesGalop = e.Foulees / 20.0;
            r.MotifDisqualification = e.Motif;
            r.Moral = e.Moral / 255.0 * 100.0;
            r.Contact = e.Contact / 255.0;
            r.Accrochages = e.Accrochages;
            r.Frottement = e.Frottement / 255.0 * 100.0;
            r.EnEpaisseur = (e.Drapeaux & EtatCoureur.EnEpaisseur) != 0;
            r.Desuni = (e.Drapeaux2 & EtatCoureur.Desuni) != 0 ? 0.5 : 0;
            r.Reprise = (e.Drapeaux2 & EtatCoureur.Reprise) != 0 ? 1 : 0;
            r.Rythme = (e.Drapeaux2 & EtatCoureur.Rythme) != 0;
            r.Aspiration = (e.Drapeaux2 & EtatCoureur.Aspiration) != 0 ? 1 : 0;
            r.Elan = e.Elan / 255.0;
            r.Chaleur = e.Chaleur / 255.0 * 100.0;
            r.Froid = (e.Drapeaux2 & EtatCoureur.Froid) != 0 ? 0.5 : 0;
            r.BienEchauffe = (e.Drapeaux2 & EtatCoureur.BienEchauffe) != 0;
            r.Echauffe = (e.Drapeaux2 & EtatCoureur.Echauffe) != 0;
        }

        /// <summary>
        /// Wire order for one snapshot: the header, a count byte, then the fields of each runner.
        /// Drapeaux comes just before Place, and Lire has to keep that exact order.
        /// </summary>
        public void Ecrire(BinaryWriter w)
        {
            w.Write(Horloge);
            w.Write((byte)Phase);
            w.Write(CarX);
            w.Write(CarV);
            w.Write(TempsCourse);
            w.Write(Echauffement);
            // Runner count as one byte, so Lire knows how many runner records follow; more than
            // 255 runners would wrap around.
            w.Write((byte)Coureurs.Length);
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

        /// <summary>
        /// Reads a snapshot back field for field; Phase is cast from its byte straight to
        /// PhaseCourse, with no range check.
        /// </summary>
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
            // Allocates an array the size of the count byte, so the array is empty when the count
            // is 0.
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

    /// <summary>
    /// Le serveur de réunion : il accueille les joueurs (le jeu en TCP, le navigateur en
    /// WebSocket), tient les salons et fait courir leurs courses en temps réel, au pas fixe de la
    /// séance. Il tourne seul sur ses fils : l'un accepte les connexions, l'autre joue. Les salons,
    /// les classements et les records ne sont touchés que par ce dernier, et vivent autant que
    /// le serveur.
    /// </summary>
    public sealed class ServeurReunion : IDisposable
    {
        /// <summary>Le journal du serveur : connexions, réunions, résultats, signalements.</summary>
        public Action<string> Journal { get; set; }

        /// <summary>Distance imposée à toutes les courses, en mètres ; 0 = celle du programme.</summary>
        public double DistanceImposee { get; set; }

        /// <summary>Secondes entre l'arrivée et le classement : les derniers passent le poteau,
        /// le podium se fait (sa cérémonie dure jusqu'à 9,5 s après l'arrivée).</summary>
        public double AttenteApresArrivee { get; set; } = 12;

        /// <summary>Compte à rebours entre deux courses, et avant le départ d'une partie classée.</summary>
        public double AttenteEntreCourses { get; set; } = 60;

        /// <summary>Un instant de course part tous les six pas : dix par seconde.</summary>
        private const int PasParEtat = 6;
        /// <summary>Une réunion sans personne attend autant que la reprise du client (120 s) avant de fermer.</summary>
        private const double DureeSalleVide = 120;
        /// <summary>Les caractères d'un code de réunion : ni I, ni O, ni 0, ni 1, qu'on confond.</summary>
        private const string Lettres = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>Un cheval tiré au sort par le serveur court sous ce numéro, avec son numéro du catalogue.</summary>
        private const int ChevalDuCatalogue = Catalogue.Index;

        /// <summary>Un joueur connecté, tel que son Bonjour l'a présenté.</summary>
        private sealed class Joueur
        {
            /// <summary>
            /// The player's network link; the game thread reads its Recus queue and closes it to
            /// disconnect the player.
            /// </summary>
            public Liaison Liaison;
            /// <summary>
            /// 0 until Saluer accepts the Bonjour; Traiter ignores everything else from a player
            /// who still has Id 0.
            /// </summary>
            public int Id;
            public string Pseudo = "";
            public string NomCheval = "";
            /// <summary>
            /// Appearance as last announced by Bonjour or by a Cheval message; Habiller copies it
            /// into the player's Engage.
            /// </summary>
            public int Casaque, Toque, Cheval, GraineTirage, Tenue;
            /// <summary>
            /// The room the player is in, as a seat or as a spectator; null when in none.
            /// </summary>
            public Salle Salle;
            /// <summary>Heure de fermeture, le temps qu'une dernière erreur parte ; 0 = aucune.</summary>
            public double FermerA;
        }

        /// <summary>Une réunion : son salon tel que les clients le lisent, son programme, sa course.</summary>
        private sealed class Salle
        {
            /// <summary>
            /// Room state that is broadcast as-is to every member by EnvoyerSalon.
            /// </summary>
            public InfoSalon Info;
            /// <summary>
            /// The races of the meeting, indexed by Info.IndexCourse.
            /// </summary>
            public CourseProgramme[] Programme;
            /// <summary>
            /// Everyone connected to the room, spectators included; Diffuser sends to exactly this
            /// list.
            /// </summary>
            public readonly List<Joueur> Membres = new List<Joueur>();
            /// <summary>Le cheval du catalogue tiré pour chaque engagé d'une partie classée.</summary>
            public readonly Dictionary<Engage, int> Tires = new Dictionary<Engage, int>();
            /// <summary>Le nombre de courses courues par chaque engagé, pour le classement général.</summary>
            public readonly Dictionary<Engage, int> Courues = new Dictionary<Engage, int>();
            /// <summary>Le coureur de chaque engagé dans la course en cours : il reste le sien s'il part et revient.</summary>
            public readonly Dictionary<Engage, Coureur> Coureurs = new Dictionary<Engage, Coureur>();
            /// <summary>
            /// The running race; set by Partir and set back to null by Resultats, so it is null in
            /// the lobby and between races.
            /// </summary>
            public SeanceCourse Seance;
            /// <summary>
            /// Seed drawn for each race, at least 1, and sent to clients through InfoCourse.
            /// </summary>
            public int Graine;
            /// <summary>
            /// Ground type drawn when the room opens and again after each race, and announced by
            /// EnvoyerTirage.
            /// </summary>
            public int Terrain;
            /// <summary>
            /// Steps since the start of the race; Courir sends a snapshot every PasParEtat steps.
            /// </summary>
            public int Pas;
            /// <summary>Secondes écoulées depuis l'arrivée ; négatif tant que la course court.</summary>
            public double Apres = -1;
            /// <summary>
            /// Seconds spent with no members; reset to 0 as soon as anyone is present, and once it
            /// passes DureeSalleVide Avancer closes the room.
            /// </summary>
            public double Vide;
        }

        /// <summary>
        /// The only collection filled by another thread: Ouvrir adds to it, and the game thread
        /// moves its entries into _joueurs.
        /// </summary>
        private readonly ConcurrentQueue<Joueur> _arrivants = new ConcurrentQueue<Joueur>();
        /// <summary>
        /// Connected players, owned by the game thread; Lire removes a player once the link is
        /// closed.
        /// </summary>
        private readonly List<Joueur> _joueurs = new List<Joueur>();
        private readonly List<Salle> _salles = new List<Salle>();
        /// <summary>
        /// General ranking keyed by pseudo, so a returning pseudo adds to the same row.
        /// </summary>
        private readonly Dictionary<string, LigneClassementGeneral> _general = new Dictionary<string, LigneClassementGeneral>();
        /// <summary>
        /// Statistics from ranked games, keyed by pseudo and created on demand by Classe.
        /// </summary>
        private readonly Dictionary<string, LigneClassementJoueur> _classes = new Dictionary<string, LigneClassementJoueur>();
        /// <summary>
        /// Records of every course in one list; Records keeps at most ten lines for each course
        /// name.
        /// </summary>
        private readonly List<LigneRecord> _records = new List<LigneRecord>();
        /// <summary>
        /// Used only from the game thread, for room codes, ground draws, catalogue draws and race
        /// seeds.
        /// </summary>
        private readonly Random _rnd = new Random();
        /// <summary>Le jeton de compte que chaque joueur a donné dans son Bonjour, par numéro de joueur.</summary>
        private readonly Dictionary<int, string> _jetons = new Dictionary<int, string>();
        /// <summary>
        /// Shared by every report to the accounts service; a request that has no answer after 10
        /// seconds fails and is logged.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private TcpListener _ecoute;
        private Thread _boucle;
        /// <summary>
        /// Read by both threads; once set, both loops exit at their next check.
        /// </summary>
        private volatile bool _arret;
        /// <summary>
        /// Last id handed out; ids start at 1 because 0 means a player has not yet been greeted.
        /// </summary>
        private int _dernierId;
        /// <summary>
        /// Seconds since the game loop started, updated on each pass; FermerA is compared against
        /// it.
        /// </summary>
        private double _maintenant;

        /// <summary>Le service des comptes (-compte sur la ligne de commande) : les courses des réunions
        /// publiques et classées y font la note et le placement des joueurs. Sans lui, rien n'y part.</summary>
        internal string Comptes { get; set; } = Argument(Environment.GetCommandLineArgs(), "-compte");

        /// <summary>
        /// Returns the argument that follows the flag, or null when the flag is absent or is the
        /// last argument; for example, "-compte X" gives "X".
        /// </summary>
        private static string Argument(string[] args, string nom)
        {
            int i = Array.IndexOf(args, nom);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>
        /// Ouvre le port et lance le serveur. <paramref name="ouvert"/> faux : seul cet appareil
        /// peut s'y joindre. Un port qui ne s'ouvre pas lève l'exception avant que rien ne tourne.
        /// </summary>
        public void Demarrer(int port, bool ouvert)
        {
            // TcpListener.Create listens on every interface; otherwise only the loopback address
            // accepts connections. Start throws here if the port cannot be opened, before any
            // thread starts.
            _ecoute = ouvert ? TcpListener.Create(port) : new TcpListener(IPAddress.Loopback, port);
            _ecoute.Start();
            // Both threads are background threads, so they do not keep the process alive on their
            // own.
            new Thread(Accepter) { IsBackground = true, Name = "Serveur : accueil" }.Start();
            _boucle = new Thread(Boucle) { IsBackground = true, Name = "Serveur : jeu" };
            _boucle.Start();
            Noter("à l'écoute sur le port " + port + (ouvert ? "" : ", réservé à cet appareil"));
        }

        public void Dispose()
        {
            // A second Dispose call returns at once.
            if (_arret) return;
            _arret = true;
            // Stopping the listener makes the pending AcceptTcpClient throw; Accepter then sees
            // _arret and returns.
            try { _ecoute?.Stop(); } catch (Exception) { }
            // La boucle de jeu ferme elle-même les liaisons en sortant.
            if (_boucle != null && _boucle != Thread.CurrentThread) _boucle.Join(2000);
        }

        private void Noter(string texte) => Journal?.Invoke(texte);

        // ------------------------------------------------------------------ accueil ---------

        private void Accepter()
        {
            // Accepts in a loop; it does no reading itself, so a slow client never holds up the
            // next accept.
            while (!_arret)
            {
                TcpClient tcp;
                // An accept error while the server is still running is skipped, and the loop tries
                // again.
                try { tcp = _ecoute.AcceptTcpClient(); }
                catch (Exception) { if (_arret) return; continue; }
                // La poignée de main d'un navigateur peut traîner : elle se fait à part.
                ThreadPool.QueueUserWorkItem(_ => Ouvrir(tcp));
            }
        }

        /// <summary>
        /// Sorts a new connection into a browser or a game client, wraps it in a Liaison and queues
        /// it for the game thread; any failure closes the socket.
        /// </summary>
        private void Ouvrir(TcpClient tcp)
        {
            try
            {
                string adresse = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString();
                Stream flux = null;
                // Un navigateur commence par « GET » ; le jeu, par la longueur de son Bonjour.
                tcp.ReceiveTimeout = 10000;
                // Peek leaves the three bytes in the socket, so the WebSocket handshake or the
                // Liaison still reads them from the start.
                byte[] debut = new byte[3];
                if (tcp.Client.Receive(debut, SocketFlags.Peek) == 3 && debut[0] == 'G' && debut[1] == 'E' && debut[2] == 'T')
                {
                    // The handshake may update the address through its ref parameter; a null
                    // stream means the handshake was refused.
                    flux = FluxWebSocket.Accepter(tcp, Protocole.TailleMaxDuJoueur, ref adresse);
                    if (flux == null) { tcp.Close(); return; }
                }
                // The ten-second limit only covers the sniffing and the handshake; 0 turns the
                // receive timeout off for the game link itself.
                tcp.ReceiveTimeout = 0;
                Liaison liaison = new Liaison(tcp, flux) { Adresse = adresse, TailleMaxRecue = Protocole.TailleMaxDuJoueur };
                liaison.Demarrer();
                _arrivants.Enqueue(new Joueur { Liaison = liaison });
                // If shutdown began during the handshake, the game loop may already have drained
                // the queue, so the link is closed here instead.
                if (_arret) liaison.Fermer();
            }
            catch (Exception) { tcp.Close(); }
        }

        // ------------------------------------------------------------- boucle de jeu ---------

        private void Boucle()
        {
            // Drives every room in real time: each pass takes in new players, handles messages,
            // then runs as many fixed simulation steps as the elapsed time allows.
            System.Diagnostics.Stopwatch montre = System.Diagnostics.Stopwatch.StartNew();
            // Simulated time already stepped, in seconds; it trails _maintenant by less than one
            // step after each pass.
            double fait = 0;
            while (!_arret)
            {
                try
                {
                    _maintenant = montre.Elapsed.TotalSeconds;
                    while (_arrivants.TryDequeue(out Joueur j)) _joueurs.Add(j);
                    Lire();
                    // Au pas fixe de la séance, en temps réel ; un retard de plus d'un quart de
                    // seconde n'est pas rattrapé.
                    fait = Math.Max(fait, _maintenant - 0.25);
                    // Each room takes one Avancer per whole step. A copy of the list is iterated
                    // because Avancer can remove a room that has sat empty too long.
                    for (; fait + SeanceCourse.Pas <= _maintenant; fait += SeanceCourse.Pas)
                        foreach (Salle s in _salles.ToArray()) Avancer(s);
                }
                catch (Exception e) { Noter("erreur : " + e); }
                Thread.Sleep(4);
            }
            // On exit, both the registered players and any still waiting in the queue get their
            // links closed.
            foreach (Joueur j in _joueurs) j.Liaison.Fermer();
            while (_arrivants.TryDequeue(out Joueur j)) j.Liaison.Fermer();
        }

        /// <summary>
        /// Runs backwards so that RemoveAt does not skip the next player.
        /// </summary>
        private void Lire()
        {
            for (int i = _joueurs.Count - 1; i >= 0; i--)
            {
                Joueur j = _joueurs[i];
                while (j.Liaison.Recus.TryDequeue(out Message m))
                {
                    // Any error while handling a message, such as a truncated payload, closes that
                    // player's link; the messages after it in the queue are still dequeued.
                    try { Traiter(j, m); }
                    catch (Exception e) { Noter("message " + m.Type + " refusé de " + j.Liaison.Adresse + " : " + e.Message); j.Liaison.Fermer(); }
                }
                // Delayed close, used after a version error so that the error message has time to
                // leave.
                if (j.FermerA > 0 && _maintenant >= j.FermerA) j.Liaison.Fermer();
                if (!j.Liaison.Fermee) continue;
                _joueurs.RemoveAt(i);
                // Removal from _joueurs comes first, then Sortir frees the seat and tells the rest
                // of the room.
                Sortir(j);
                // A link that closes before its Bonjour is dropped without a log line.
                if (j.Id > 0) Noter(j.Pseudo + " déconnecté");
            }
        }

        /// <summary>
        /// Handles one message on the game thread. s and e are null for a player in no room, and e
        /// is also null for a spectator.
        /// </summary>
        private void Traiter(Joueur j, Message m)
        {
            BinaryReader l = m.Lecteur();
            // Rien n'est écouté avant le Bonjour.
            if (j.Id == 0)
            {
                // FermerA is set only when a Bonjour was rejected, so checking it stops a rejected
                // client from sending a second Bonjour before the link closes.
                if (m.Type == TypeMessage.Bonjour && j.FermerA == 0) Saluer(j, l);
                return;
            }
            Salle s = j.Salle;
            Engage e = s?.Info.Trouver(j.Id);
            switch (m.Type)
            {
                case TypeMessage.Creer:
                    // Race count, then four flags in a fixed order; a Creer room is never a ranked
                    // one.
                    int nombre = l.ReadByte();
                    bool nocturne = l.ReadBoolean(), privee = l.ReadBoolean(), armesEgales = l.ReadBoolean(), echauffement = l.ReadBoolean();
                    Entrer(j, NouvelleSalle(j, nombre, nocturne, privee, armesEgales, echauffement, false), true);
                    break;
                case TypeMessage.Rejoindre: Rejoindre(j, l.ReadString(), true); break;
                case TypeMessage.Regarder: Rejoindre(j, l.ReadString(), false); break;
                case TypeMessage.Classee:
                    // La partie classée du moment, tant que son départ n'est pas donné ; sinon une nouvelle.
                    Entrer(j, _salles.Find(x => x.Info.Classee && x.Info.Etat == EtatReunion.Salon && Connectes(x) < Protocole.JoueursMax)
                              ?? NouvelleSalle(j, 1, false, false, false, false, true), true);
                    break;
                case TypeMessage.Pret:
                    bool pret = l.ReadBoolean();
                    // Readiness is ignored for spectators, during a race and after the meeting has
                    // ended.
                    if (e == null || s.Info.Etat == EtatReunion.Course || s.Info.Etat == EtatReunion.Terminee) break;
                    e.Pret = pret;
                    EnvoyerSalon(s);
                    break;
                case TypeMessage.Lancer:
                    // Only the host can start a non-ranked lobby; ranked rooms start when their
                    // countdown reaches zero.
                    if (s != null && s.Info.HoteId == j.Id && s.Info.Etat == EtatReunion.Salon && !s.Info.Classee) Partir(s);
                    break;
                case TypeMessage.Cheval:
                    // The payload is read in full and stored on the player even when it is then
                    // ignored, so a later Entrer still picks up this appearance.
                    j.NomCheval = l.ReadString(); j.Cheval = l.ReadByte(); j.GraineTirage = l.ReadInt32();
                    j.Casaque = l.ReadByte(); j.Toque = l.ReadByte(); j.Tenue = l.ReadInt32();
                    // Le cheval et la tenue ne changent plus une fois la course lancée ; le cheval,
                    // ni en armes égales ni quand le serveur l'a tiré.
                    if (e == null || s.Info.Etat == EtatReunion.Course || s.Info.Etat == EtatReunion.Terminee) break;
                    // The horse is copied only outside equal-arms mode and when the server has not
                    // drawn one; the colours are always copied.
                    Habiller(e, j, !s.Info.ArmesEgales && !s.Tires.ContainsKey(e));
                    EnvoyerSalon(s);
                    break;
                case TypeMessage.Ferrure:
                    // The value is capped at 3, and it is stored even during a race; Partir reads
                    // it when the next race starts.
                    int ferrure = Math.Min(3, (int)l.ReadByte());
                    if (e == null) break;
                    e.Ferrure = ferrure;
                    EnvoyerTirage(s);
                    break;
                case TypeMessage.Commande:
                    CommandeDriver c = Protocole.LireCommande(l);
                    // Commands are dropped when no race is running; otherwise they go to the
                    // runner the session links to this player id.
                    if (s?.Seance != null) s.Seance.Commander(s.Seance.CoureurDe(j.Id), c);
                    break;
                case TypeMessage.Quitter: j.Liaison.Fermer(); break;
                case TypeMessage.Listes: EnvoyerListes(j); break;
                case TypeMessage.Chat:
                    string texte = l.ReadString().Trim();
                    // Empty or whitespace-only messages, and messages from a player in no room,
                    // are dropped before filtering.
                    if (s == null || texte.Length == 0) break;
                    texte = FiltreChat.Filtrer(texte);
                    // The last boolean tells receivers whether the sender is a spectator, since e
                    // is null only for spectators.
                    Diffuser(s, Protocole.Emballer(TypeMessage.ChatRecu, w => { w.Write(j.Pseudo); w.Write(texte); w.Write(e == null); }));
                    break;
                case TypeMessage.Emoji:
                    byte emoji = l.ReadByte();
                    if (s != null)
                        Diffuser(s, Protocole.Emballer(TypeMessage.EmojiRecu, w => { w.Write(j.Id); w.Write(j.Pseudo); w.Write(emoji); w.Write(e == null); }));
                    break;
                case TypeMessage.Signaler:
                    // Reports are only written to the journal, together with the sender's address
                    // and room code.
                    Noter("signalement : « " + l.ReadString() + " », par " + j.Pseudo + " (" + j.Liaison.Adresse + ")"
                          + (s != null ? " dans la réunion " + s.Info.Code : ""));
                    break;
            }
        }

        /// <summary>
        /// Reads the Bonjour in a fixed order: the pseudo and version first, then the horse name,
        /// the colours and horse, the draw seed and outfit, and finally the account token.
        /// </summary>
        private void Saluer(Joueur j, BinaryReader l)
        {
            string pseudo = l.ReadString();
            int version = l.ReadInt32();
            if (version != Protocole.Version)
            {
                Erreur(j, "Version du jeu différente de celle du serveur (" + version + " au lieu de " + Protocole.Version + ") : mettez le jeu à jour.");
                // The link is closed half a second later so the error message has time to be sent;
                // Id stays 0, so every other message is ignored.
                j.FermerA = _maintenant + 0.5;
                return;
            }
            j.NomCheval = l.ReadString();
            j.Casaque = l.ReadByte(); j.Toque = l.ReadByte(); j.Cheval = l.ReadByte();
            j.GraineTirage = l.ReadInt32(); j.Tenue = l.ReadInt32();
            // Ids only go up, so a player who reconnects gets a new id, and Entrer then matches
            // them by pseudo.
            j.Id = ++_dernierId;
            // The token is stored even when it is empty; Rapporter leaves out players with no
            // token.
            _jetons[j.Id] = l.ReadString();
            // The display pseudo comes from Protocole.Pseudo, given the requested name and the new
            // id.
            j.Pseudo = Protocole.Pseudo(pseudo, j.Id);
            Envoyer(j, TypeMessage.Bienvenue, w => w.Write(j.Id));
            Noter(j.Pseudo + " connecté (joueur n° " + j.Id + ", " + j.Liaison.Adresse + ")");
        }

        // ------------------------------------------------------------------ salons ---------

        private Salle NouvelleSalle(Joueur hote, int nombre, bool nocturne, bool privee, bool armesEgales, bool echauffement, bool classee)
        {
            // Draws five characters from the 32-letter alphabet (32^5 = 33,554,432 codes) until
            // the code differs from every open room's code.
            string code;
            do
            {
                char[] c = new char[5];
                for (int i = 0; i < c.Length; i++) c[i] = Lettres[_rnd.Next(Lettres.Length)];
                code = new string(c);
            } while (_salles.Exists(x => x.Info.Code == code));
            // The programme decides the number of races, and NomCourse starts on its first race.
            CourseProgramme[] programme = Reunion.Programme(nombre);
            Salle s = new Salle { Programme = programme, Terrain = Ferrures.TirerTerrain(_rnd) };
            s.Info = new InfoSalon
            {
                Code = code, HoteId = hote.Id, Etat = EtatReunion.Salon, NombreCourses = programme.Length,
                NomCourse = programme[0].Nom, Nocturne = nocturne, Privee = privee, ArmesEgales = armesEgales,
                Echauffement = echauffement, Classee = classee,
                // Une partie classée part d'elle-même au bout de son compte à rebours.
                Compte = classee ? (float)AttenteEntreCourses : -1f,
            };
            _salles.Add(s);
            Noter("réunion " + code + (classee ? " classée" : "") + " ouverte par " + hote.Pseudo + " : " + programme.Length + " course(s)"
                  + (privee ? ", privée" : "") + (nocturne ? ", de nuit" : "") + (armesEgales ? ", armes égales" : ""));
            return s;
        }

        /// <summary>Les réunions que tout le monde voit et que « * » peut rejoindre.</summary>
        private static bool Publique(Salle s) => !s.Info.Privee && !s.Info.Classee;

        /// <summary>
        /// Counts seated players who are currently connected; spectators and departed players do
        /// not count towards the player limit.
        /// </summary>
        private static int Connectes(Salle s) => s.Info.Engages.FindAll(e => e.Connecte).Count;

        private void Rejoindre(Joueur j, string code, bool assis)
        {
            // The code is trimmed and upper-cased so that "abcde " matches "ABCDE"; "*" means any
            // open public room.
            code = (code ?? "").Trim().ToUpperInvariant();
            Salle s = code == "*"
                ? _salles.Find(x => Publique(x) && x.Info.Etat == EtatReunion.Salon && Connectes(x) < Protocole.JoueursMax)
                : _salles.Find(x => x.Info.Code == code);
            // Spectators skip the "ended" and "full" checks, and a pseudo already engaged skips
            // the "full" check so that it can take its place back.
            if (s == null)
                Erreur(j, code == "*" ? "Aucune réunion ouverte pour le moment : créez la vôtre." : "Aucune réunion ne porte le code " + code + ".");
            else if (assis && s.Info.Etat == EtatReunion.Terminee)
                Erreur(j, "La réunion " + code + " est terminée.");
            else if (assis && s.Info.Engages.Find(x => x.Pseudo == j.Pseudo) == null && Connectes(s) >= Protocole.JoueursMax)
                Erreur(j, "La réunion " + code + " est complète : " + Protocole.JoueursMax + " joueurs au plus.");
            else
                Entrer(j, s, assis);
        }

        /// <summary>
        /// Fait entrer un joueur dans une réunion, à une place ou en spectateur. Un pseudo déjà
        /// engagé reprend sa place (points, cheval tiré, coureur) sous son nouveau numéro : c'est
        /// la reprise du client après une coupure.
        /// </summary>
        private void Entrer(Joueur j, Salle s, bool assis)
        {
            // Moving to another room first leaves the old one through Sortir; re-entering the same
            // room does not add the player to Membres twice.
            if (j.Salle != s) { Sortir(j); j.Salle = s; s.Membres.Add(j); }
            Engage e = assis ? s.Info.Engages.Find(x => x.Pseudo == j.Pseudo) : null;
            if (e != null && e.Id != j.Id)
            {
                // The old connection of the same pseudo is detached and closed, so two links never
                // drive one seat.
                Joueur ancien = s.Membres.Find(x => x.Id == e.Id);
                if (ancien != null) { s.Membres.Remove(ancien); ancien.Salle = null; ancien.Liaison.Fermer(); }
                if (s.Info.HoteId == e.Id) s.Info.HoteId = j.Id;
                // The race and the host role follow the engage over to the new id before e.Id
                // changes, because both look the old id up.
                s.Seance?.Reprendre(e.Id, j.Id);
                e.Id = j.Id;
                Noter(j.Pseudo + " reprend sa place dans " + s.Info.Code);
            }
            else if (e == null && assis)
            {
                e = new Engage { Id = j.Id, Pseudo = j.Pseudo };
                // A new seat copies the player's colours and horse; in a ranked room, a horse
                // drawn from the catalogue replaces the horse name just after.
                Habiller(e, j, true);
                if (s.Info.Classee)
                {
                    // Each new seat in a ranked room gets its own random catalogue number, and
                    // Tires keeps it for Partir and EnvoyerTirage.
                    int numero = _rnd.Next(Catalogue.Taille);
                    s.Tires[e] = numero;
                    e.NomCheval = Catalogue.Cheval(numero).Nom;
                }
                s.Info.Engages.Add(e);
                Noter(j.Pseudo + " engagé dans " + s.Info.Code);
            }
            else if (!assis) Noter(j.Pseudo + " regarde " + s.Info.Code);
            // Spectators have no engage, so only a seated player is marked connected.
            if (e != null) e.Connecte = true;
            EnvoyerTirage(s);
            EnvoyerSalon(s);
            // A player who arrives during a race gets the race description right away, so that
            // later snapshots can be applied.
            if (s.Seance != null) Envoyer(j, TypeMessage.DebutCourse, Decrire(s).Ecrire);
        }

        /// <summary>
        /// The colours are always copied; the horse name, horse and draw seed are copied only when
        /// cheval is true.
        /// </summary>
        private static void Habiller(Engage e, Joueur j, bool cheval)
        {
            e.Casaque = j.Casaque; e.Toque = j.Toque; e.Tenue = j.Tenue;
            if (cheval) { e.NomCheval = j.NomCheval; e.Cheval = j.Cheval; e.GraineTirage = j.GraineTirage; }
        }

        /// <summary>
        /// Le joueur quitte sa réunion. Avant la première course, il n'y laisse rien ; ensuite il
        /// reste au classement, « parti », et son coureur finit la course sans lui.
        /// </summary>
        private void Sortir(Joueur j)
        {
            // Returns at once for a player in no room, so it is safe to call for every departing
            // player.
            Salle s = j.Salle;
            if (s == null) return;
            j.Salle = null;
            s.Membres.Remove(j);
            Engage e = s.Info.Trouver(j.Id);
            if (e != null)
            {
                // In the lobby the seat and its drawn horse disappear; once racing has begun, the
                // engage stays in the standings, disconnected and not ready, and the session is
                // told to run its horse without the player.
                if (s.Info.Etat == EtatReunion.Salon) { s.Info.Engages.Remove(e); s.Tires.Remove(e); }
                else { e.Connecte = false; e.Pret = false; s.Seance?.Abandonner(e.Id); }
                // L'hôte parti, le premier engagé encore là prend la main.
                Engage suivant = s.Info.HoteId == e.Id ? s.Info.Engages.Find(x => x.Connecte) : null;
                if (suivant != null) s.Info.HoteId = suivant.Id;
                Noter(j.Pseudo + " quitte " + s.Info.Code);
            }
            EnvoyerTirage(s);
            EnvoyerSalon(s);
        }

        /// <summary>Un pas de la réunion : sa course, ou son compte à rebours.</summary>
        private void Avancer(Salle s)
        {
            // Advances one room by one step: the empty-room timer, then the race or the countdown.
            InfoSalon i = s.Info;
            // Only a room with no members at all counts as empty; a room with nothing but
            // spectators stays open.
            s.Vide = s.Membres.Count > 0 ? 0 : s.Vide + SeanceCourse.Pas;
            if (s.Vide > DureeSalleVide)
            {
                _salles.Remove(s);
                Noter("réunion " + i.Code + " fermée : plus personne");
                return;
            }
            // While a race runs, the countdown is not touched.
            if (i.Etat == EtatReunion.Course) { Courir(s); return; }
            // A negative Compte means no countdown, as in a non-ranked lobby waiting for its host
            // or a finished meeting.
            if (i.Compte < 0) return;
            // The countdown's whole second is rounded up before the decrement: 60.0 stays at 60
            // until Compte reaches 59.0, and only then is the lobby sent again.
            int avant = (int)Math.Ceiling(i.Compte);
            i.Compte = Math.Max(0f, i.Compte - (float)SeanceCourse.Pas);
            // Entre deux courses, le départ se donne dès que tous les joueurs présents sont prêts.
            bool prets = i.Etat == EtatReunion.EntreCourses && Connectes(s) > 0 && i.Engages.TrueForAll(e => !e.Connecte || e.Pret);
            if (i.Compte <= 0 || prets) Partir(s);
            // Le client ne décompte pas lui-même : le salon repart à chaque seconde.
            else if ((int)Math.Ceiling(i.Compte) != avant) EnvoyerSalon(s);
        }

        // ----------------------------------------------------------------- courses ---------

        private void Partir(Salle s)
        {
            // Starts the current race of the programme with the connected engages, maps each
            // engage to its runner, switches the room to racing and tells every member.
            InfoSalon i = s.Info;
            CourseProgramme p = s.Programme[i.IndexCourse];
            List<EngageHumain> humains = new List<EngageHumain>();
            foreach (Engage e in i.Engages)
            {
                // Disconnected engages are left out, and at most JoueursMax players race.
                if (!e.Connecte || humains.Count >= Protocole.JoueursMax) continue;
                // A drawn horse runs under the catalogue horse number, with the drawn catalogue
                // index passed as its draw seed.
                bool tire = s.Tires.TryGetValue(e, out int numero);
                humains.Add(new EngageHumain
                {
                    JoueurId = e.Id, Nom = string.IsNullOrEmpty(e.NomCheval) ? "Cheval de " + e.Pseudo : e.NomCheval,
                    Driver = e.Pseudo, Casaque = e.Casaque, Toque = e.Toque, Tenue = e.Tenue,
                    Cheval = tire ? ChevalDuCatalogue : e.Cheval, GraineTirage = tire ? numero : e.GraineTirage,
                    // Le mieux classé de la réunion part au meilleur des postes tirés.
                    Ferrure = e.Ferrure, Classement = e.Points,
                });
            }
            // Next(1, int.MaxValue) gives a seed of at least 1 for each race.
            s.Graine = _rnd.Next(1, int.MaxValue);
            s.Seance = new SeanceCourse(new ParametresSeance
            {
                Hippodrome = p.Hippodrome ?? Reunion.Hippodrome, Graine = s.Graine,
                Distance = DistanceImposee > 0 ? DistanceImposee : p.Distance, Volte = p.Volte,
                Partants = p.Partants, Monte = p.Monte, MemeChevalPourTous = i.ArmesEgales,
                Echauffement = i.Echauffement, Terrain = s.Terrain, Niveau = 1,
            }, humains);
            // Only engages the session gave a runner get an entry; Resultats treats an engage with
            // no entry as not having run.
            s.Coureurs.Clear();
            foreach (Engage e in i.Engages)
            {
                Coureur r = s.Seance.CoureurDe(e.Id);
                if (r != null) s.Coureurs[e] = r;
            }
            // Step count and after-arrival timer restart; Apres stays negative until the arrival.
            s.Pas = 0;
            s.Apres = -1;
            i.Etat = EtatReunion.Course;
            i.Compte = -1f;
            EnvoyerSalon(s);
            Diffuser(s, Protocole.Emballer(TypeMessage.DebutCourse, Decrire(s).Ecrire));
            Noter(i.Code + " : course " + (i.IndexCourse + 1) + "/" + i.NombreCourses + ", " + p.Nom + ", "
                  + s.Seance.Course.Coureurs.Count + " partants dont " + s.Coureurs.Count + " joueur(s), "
                  + s.Seance.Course.Distance + " m, terrain " + Ferrures.NomsTerrain[s.Terrain]);
        }

        /// <summary>La course en cours telle que le client la reconstruit : les partants dans
        /// l'ordre de la séance, chacun avec le numéro actuel de son joueur.</summary>
        private InfoCourse Decrire(Salle s)
        {
            // Builds the description from the session, so the hippodrome and distance are the ones
            // actually used, DistanceImposee included.
            SeanceCourse se = s.Seance;
            CourseProgramme p = s.Programme[s.Info.IndexCourse];
            InfoCourse info = new InfoCourse
            {
                Index = s.Info.IndexCourse, NombreCourses = s.Info.NombreCourses, Nom = p.Nom, Hippodrome = se.Lieu.Nom,
                Distance = se.Course.Distance, Volte = p.Volte, Allocation = p.Allocation, Graine = s.Graine,
                Nocturne = s.Info.Nocturne, Monte = p.Monte,
            };
            foreach (Coureur r in se.Course.Coureurs)
            {
                int joueur = 0;
                // Reverse lookup from runner to engage; a runner no player drives keeps JoueurId
                // 0.
                foreach (KeyValuePair<Engage, Coureur> kv in s.Coureurs) if (kv.Value == r) joueur = kv.Key.Id;
                // La robe part décalée d'un : -1, la robe au hasard, voyage en 0.
                info.Partants.Add(new PartantInfo
                {
                    Numero = r.Numero, Nom = r.Nom, JoueurId = joueur, Casaque = r.Casaque, Toque = r.Toque,
                    Robe = r.Robe + 1, Tenue = r.Tenue, Cote = r.Cote,
                });
            }
            return info;
        }

        private void Courir(Salle s)
        {
            // One simulation step, then the announcements, the periodic snapshot and, after the
            // arrival, the wait before results.
            SeanceCourse se = s.Seance;
            se.Etape();
            // The first step in the arrival phase starts the timer and saves records; since Apres
            // then becomes 0, Records runs once per race.
            if (se.Phase == PhaseCourse.Arrivee && s.Apres < 0) { s.Apres = 0; Records(s); }
            foreach (AnnonceCourse a in se.Annonces)
            {
                byte[] annonce = Protocole.Emballer(TypeMessage.Annonce, w => { w.Write(a.Texte ?? ""); w.Write(a.Commentaire); });
                // Commentary lines and announcements with no horse number go to the whole room;
                // any other announcement is advice for one horse.
                if (a.Commentaire || a.Numero == 0) { Diffuser(s, annonce); continue; }
                // Un conseil ne va qu'au joueur qui mène ce cheval.
                foreach (KeyValuePair<Engage, Coureur> kv in s.Coureurs)
                    if (kv.Value.Numero == a.Numero)
                        foreach (Joueur j in s.Membres) if (j.Id == kv.Key.Id) j.Liaison.Envoyer(annonce);
            }
            // Cleared after sending, so each announcement goes out once.
            se.Annonces.Clear();
            // Post-increment sends on steps 0, 6, 12 and so on, so the first snapshot leaves on
            // the first step.
            if (s.Pas++ % PasParEtat == 0) Diffuser(s, Protocole.Emballer(TypeMessage.Etat, InstantCourse.Prendre(se).Ecrire));
            // Apres grows by one step per call after the arrival; with the default of 12 seconds,
            // Resultats runs 12 seconds after the finish.
            if (s.Apres >= 0 && (s.Apres += SeanceCourse.Pas) >= AttenteApresArrivee) Resultats(s);
        }

        /// <summary>Les records du parcours, à l'arrivée : un par joueur, les dix meilleurs gardés.</summary>
        private void Records(Salle s)
        {
            // Turns each player finish into a per-player best on a course named after the track
            // and rounded distance, keeps ten lines for that course and announces a new track
            // record.
            SeanceCourse se = s.Seance;
            double distance = se.Course.Distance;
            string parcours = se.Lieu.Nom + ", " + Math.Round(distance) + " m";
            List<KeyValuePair<Engage, Coureur>> arrives = new List<KeyValuePair<Engage, Coureur>>();
            foreach (KeyValuePair<Engage, Coureur> kv in s.Coureurs)
                if (!kv.Value.Disqualifie && kv.Value.Fini > 0 && kv.Value.Fini < 1e8) arrives.Add(kv);
            // Fastest first, so when two players in the same race both beat the old record, only
            // the first one is announced as the record.
            arrives.Sort((a, b) => a.Value.Fini.CompareTo(b.Value.Fini));
            foreach (KeyValuePair<Engage, Coureur> kv in arrives)
            {
                // A finish of 150 s over 2,100 m gives 150 / 2.1 ≈ 71.43 seconds per kilometre.
                float reduction = (float)(kv.Value.Fini / (distance / 1000.0));
                List<LigneRecord> lignes = _records.FindAll(x => x.Parcours == parcours);
                LigneRecord sienne = lignes.Find(x => x.Pseudo == kv.Key.Pseudo);
                // A player's line only ever improves; an equal or slower time leaves it alone.
                if (sienne != null && sienne.Reduction <= reduction) continue;
                // Decided before the line is updated; on a course with no lines, TrueForAll is
                // true, so the first finish is always a record.
                bool record = lignes.TrueForAll(x => x.Reduction > reduction);
                if (sienne == null) { sienne = new LigneRecord { Parcours = parcours, Pseudo = kv.Key.Pseudo }; lignes.Add(sienne); _records.Add(sienne); }
                sienne.Cheval = kv.Value.Nom;
                sienne.Reduction = reduction;
                sienne.Date = DateTime.Now.ToString("dd/MM/yyyy");
                lignes.Sort((a, b) => a.Reduction.CompareTo(b.Reduction));
                // Ranks are rewritten from 1 in time order, and every line past tenth place is
                // removed from _records; the local copy still holds it until the method returns.
                for (int k = 0; k < lignes.Count; k++) if ((lignes[k].Rang = k + 1) > 10) _records.Remove(lignes[k]);
                if (!record) continue;
                string texte = "Record de la piste ! " + kv.Key.Pseudo + " et " + kv.Value.Nom + " en "
                               + SeanceCourse.Reduction(reduction) + " sur " + parcours + ".";
                Diffuser(s, Protocole.Emballer(TypeMessage.Annonce, w => { w.Write(texte); w.Write(false); }));
                Noter(s.Info.Code + " : " + texte);
            }
        }

        /// <summary>Le classement après la course, puis le salon de la suivante, ou la fin.</summary>
        private void Resultats(Salle s)
        {
            // Scores the race, updates the counts and ranked statistics, reports public results,
            // then moves the room to the next race or ends the meeting.
            InfoSalon i = s.Info;
            CourseProgramme p = s.Programme[i.IndexCourse];
            int partants = s.Seance.Course.Coureurs.Count;
            foreach (Engage e in i.Engages)
            {
                bool couru = s.Coureurs.TryGetValue(e, out Coureur r);
                // Engages that did not run are still entered, with place 0 and not disqualified,
                // so Reunion.Inscrire sees every engage once per race.
                Reunion.Inscrire(e, couru ? r.Place : 0, couru && r.Disqualifie, p.Allocation);
                if (!couru) continue;
                s.Courues[e] = (s.Courues.TryGetValue(e, out int n) ? n : 0) + 1;
                if (!i.Classee) continue;
                // La note du classement des joueurs : la moyenne des places, 100 pour une
                // victoire, 0 pour la dernière place ou la disqualification.
                LigneClassementJoueur c = Classe(e.Pseudo);
                c.Courses++;
                if (!r.Disqualifie && r.Place == 1) c.Victoires++;
                if (!r.Disqualifie && r.Place <= 3) c.Podiums++;
                c.Points += e.DerniersPoints;
                // With 8 runners, 3rd place scores 100 × 5 / 7 ≈ 71.4, 1st scores 100 and 8th
                // scores 0; Max(1, …) avoids a division by zero with a single runner.
                double score = r.Disqualifie ? 0 : 100.0 * (partants - r.Place) / Math.Max(1, partants - 1);
                // Incremental mean: after a first note of 50, a score of 100 in the second race
                // gives 50 + (100 − 50) / 2 = 75.
                c.Note += (float)((score - c.Note) / c.Courses);
            }
            if (!i.Privee) Rapporter(s);
            i.IndexCourse++;
            // Reorders the engages by standing; Clore, called below, counts on this order because
            // it treats the first engage as the champion.
            i.Engages = Reunion.Classer(i.Engages);
            foreach (Engage e in i.Engages) e.Pret = false;
            s.Seance = null;
            s.Coureurs.Clear();
            // The meeting ends once the index passes the last race, and only then does Clore add
            // it to the general ranking.
            bool fin = i.IndexCourse >= s.Programme.Length;
            i.Etat = fin ? EtatReunion.Terminee : EtatReunion.EntreCourses;
            i.Compte = fin ? -1f : (float)AttenteEntreCourses;
            if (!fin)
            {
                i.NomCourse = s.Programme[i.IndexCourse].Nom;
                // Each new race gets a freshly drawn ground, announced by the EnvoyerTirage that
                // follows.
                s.Terrain = Ferrures.TirerTerrain(_rnd);
            }
            else Clore(s);
            EnvoyerTirage(s);
            EnvoyerSalon(s);
            Noter(i.Code + " : " + p.Nom + " courue — "
                  + string.Join(", ", i.Engages.ConvertAll(e => e.Pseudo + " " + (e.DernierDisqualifie ? "DAI" : e.DernierePlace + "e") + " " + e.Points + " pts"))
                  + (fin ? " — réunion terminée" : ""));
        }

        /// <summary>Une course publique ou classée part au service des comptes : les jetons des joueurs
        /// qui l'ont courue, dans l'ordre d'arrivée, les disqualifiés derniers.</summary>
        private void Rapporter(Salle s)
        {
            // Builds the list from this race's runners only, and keeps only players whose Bonjour
            // carried a non-empty token.
            var arrivee = new List<KeyValuePair<Engage, Coureur>>(s.Coureurs);
            arrivee.RemoveAll(kv => !_jetons.TryGetValue(kv.Key.Id, out string jeton) || string.IsNullOrEmpty(jeton));
            // Nothing is sent without a configured service or without at least one player with a
            // token.
            if (string.IsNullOrEmpty(Comptes) || arrivee.Count == 0) return;
            // Sorted by place, with disqualified players mapped to int.MaxValue so they come last.
            arrivee.Sort((a, b) => (a.Value.Disqualifie ? int.MaxValue : a.Value.Place).CompareTo(b.Value.Disqualifie ? int.MaxValue : b.Value.Place));
            // The body is a JSON object whose Jetons array holds the tokens in arrival order.
            string corps = System.Text.Json.JsonSerializer.Serialize(new { Jetons = arrivee.ConvertAll(kv => _jetons[kv.Key.Id]) });
            // The request is not awaited, so the game loop carries on; a failure or a non-success
            // status only writes a line to the journal.
            _http.PostAsync(Comptes + "reunion", new System.Net.Http.StringContent(corps, System.Text.Encoding.UTF8, "application/json"))
                .ContinueWith(t => { if (t.IsFaulted || !t.Result.IsSuccessStatusCode) Noter("le service des comptes n'a pas reçu la course"); });
        }

        /// <summary>La réunion terminée entre au classement général : la première le fait naître.</summary>
        private void Clore(Salle s)
        {
            // Adds each engage's meeting totals to the general ranking and, for ranked meetings,
            // to the player ranking.
            List<Engage> engages = s.Info.Engages;
            for (int k = 0; k < engages.Count; k++)
            {
                Engage e = engages[k];
                if (!_general.TryGetValue(e.Pseudo, out LigneClassementGeneral g))
                    _general[e.Pseudo] = g = new LigneClassementGeneral { Pseudo = e.Pseudo };
                // The first engage after Classer counts as champion, but only when at least two
                // took part.
                bool champion = k == 0 && engages.Count > 1;
                g.Points += e.Points;
                g.Victoires += e.Victoires;
                // Races actually run come from Courues, so an engage that missed races is not
                // credited with them.
                g.Courses += s.Courues.TryGetValue(e, out int n) ? n : 0;
                g.Reunions++;
                if (champion) g.Championnats++;
                if (!s.Info.Classee) continue;
                LigneClassementJoueur c = Classe(e.Pseudo);
                c.Reunions++;
                if (champion) c.Championnats++;
            }
        }

        /// <summary>
        /// Returns the player-ranking row for this pseudo, creating an empty one the first time.
        /// </summary>
        private LigneClassementJoueur Classe(string pseudo)
        {
            if (!_classes.TryGetValue(pseudo, out LigneClassementJoueur c))
                _classes[pseudo] = c = new LigneClassementJoueur { Pseudo = pseudo };
            return c;
        }

        // ----------------------------------------------------------------- envois ---------

        private void EnvoyerListes(Joueur j)
        {
            // Sends the four lists a client asks for with Listes: open public rooms, the general
            // ranking, the records and the player ranking.
            List<ReunionOuverte> ouvertes = new List<ReunionOuverte>();
            foreach (Salle s in _salles)
                if (Publique(s) && s.Info.Etat != EtatReunion.Terminee)
                    ouvertes.Add(new ReunionOuverte
                    {
                        Code = s.Info.Code, Hote = s.Info.Trouver(s.Info.HoteId)?.Pseudo ?? "", Joueurs = Connectes(s),
                        Courses = s.Info.NombreCourses, Nocturne = s.Info.Nocturne, EnCours = s.Info.Etat != EtatReunion.Salon,
                    });
            // Sorted by points or note, highest first, so the 255-row cap in EcrireListe keeps the
            // top of each ranking.
            List<LigneClassementGeneral> general = new List<LigneClassementGeneral>(_general.Values);
            general.Sort((a, b) => b.Points.CompareTo(a.Points));
            List<LigneClassementJoueur> classes = new List<LigneClassementJoueur>(_classes.Values);
            classes.Sort((a, b) => b.Note.CompareTo(a.Note));
            Envoyer(j, TypeMessage.Reunions, w => ReunionOuverte.EcrireListe(w, ouvertes));
            Envoyer(j, TypeMessage.ClassementGeneral, w => LigneClassementGeneral.EcrireListe(w, general));
            // Records go in stored order; the client can rely on Rang, which Records rewrites on
            // each update.
            Envoyer(j, TypeMessage.Records, w => LigneRecord.EcrireListe(w, _records));
            Envoyer(j, TypeMessage.ClassementJoueurs, w => LigneClassementJoueur.EcrireListe(w, classes));
        }

        /// <summary>
        /// Broadcasts the room state serialised by InfoSalon.Ecrire; Avancer calls it on each new
        /// second of a countdown because clients do not count down themselves.
        /// </summary>
        private void EnvoyerSalon(Salle s) => Diffuser(s, Protocole.Emballer(TypeMessage.Salon, s.Info.Ecrire));

        /// <summary>Le terrain de la prochaine course, le cheval tiré (ou -1) et la ferrure de chaque engagé.</summary>
        private void EnvoyerTirage(Salle s) => Diffuser(s, Protocole.Emballer(TypeMessage.ChevauxTires, w =>
        {
            // Written as a ground byte, a count byte, then for each engage its id, drawn catalogue
            // number (or -1) and shoe setting; only the first 255 engages are sent.
            int n = Math.Min(255, s.Info.Engages.Count);
            w.Write((byte)s.Terrain);
            w.Write((byte)n);
            for (int k = 0; k < n; k++)
            {
                Engage e = s.Info.Engages[k];
                w.Write(e.Id);
                w.Write(s.Tires.TryGetValue(e, out int numero) ? numero : -1);
                w.Write((byte)e.Ferrure);
            }
        }));

        /// <summary>
        /// Sends the same packet to every member, spectators included.
        /// </summary>
        private static void Diffuser(Salle s, byte[] paquet)
        {
            foreach (Joueur j in s.Membres) j.Liaison.Envoyer(paquet);
        }

        /// <summary>
        /// Packs one message and sends it to a single player.
        /// </summary>
        private static void Envoyer(Joueur j, TypeMessage type, Action<BinaryWriter> ecrire) => j.Liaison.Envoyer(Protocole.Emballer(type, ecrire));

        /// <summary>
        /// Error text for the client to show; on its own it does not close the link.
        /// </summary>
        private static void Erreur(Joueur j, string texte) => Envoyer(j, TypeMessage.Erreur, w => w.Write(texte));
    }
}
