// Tient lieu du service des comptes du jeu, le serveur web que LanmeRex.Reseau.CompteJoueur
// appelle : un petit programme HTTP sur la boucle locale, l'état en mémoire. Chaque requête est
// un POST /action au corps JSON ; la réponse est le JSON des données, ou le texte d'un refus.
// Départ : dotnet run --project stubs/ServeurCompte -- PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace ServeurCompte
{
    /// <summary>Une requête du client : chaque appel n'en remplit que quelques champs.</summary>
    public sealed class Demande
    {
        public string Jeton = "", Pseudo = "", Pays = "", Texte = "", Nom = "", Tag = "";
        public long Id;
        public bool Oui, Disqualifie;
        public int Nombre, Entrainement, Partants, Place, Depassements;
        public double Distance;
        public string[] Achats = new string[0];
        public CarriereRecue Carriere = new CarriereRecue();
        /// <summary>Le serveur de réunion : les jetons des joueurs d'une course publique, dans l'ordre d'arrivée.</summary>
        public string[] Jetons = new string[0];
    }

    /// <summary>Ce que le service retient de la carrière solo envoyée.</summary>
    public sealed class CarriereRecue
    {
        public int courses, victoires, podiums, pieces;
        public double meilleureReduction;
    }

    public sealed class Bilan
    {
        public string Saison = "", DivisionAvant = "", DivisionNom = "";
        public int Mouvement, Rang, Note, Courses;
    }

    sealed class Course
    {
        public DateTime Quand;
        public bool Publique, Disqualifie;
        public int Place, Partants, Depassements;
        public double Distance;
    }

    sealed class Compte
    {
        public long Id;
        public string Pseudo, Pays, Jeton;
        public DateTime Passage;
        public int Courses, Victoires, Podiums;
        public double Meilleure;
        public readonly List<Course> Journal = new List<Course>();
        public int Note = 1000, Placement = 5, CoursesClassees, DivisionDebut;
        public Bilan Bilan;
        public readonly List<object> Saisons = new List<object>();
        public Ecurie Ecurie;
        public int PointsEcurie;
        public readonly HashSet<long> Amis = new HashSet<long>(), Demandes = new HashSet<long>();
        public readonly List<(Compte De, string Code, DateTime Quand)> Invitations = new List<(Compte, string, DateTime)>();
        public readonly HashSet<string> PassPris = new HashSet<string>(), Achats = new HashSet<string>();
        public bool Prestige, Reprise;
        /// <summary>Les pièces que l'appareil tient d'après le service ; -1 tant qu'il n'en a rien dit.</summary>
        public int Pieces, Entrainement, Jetons, PiecesVues = -1, Pubs;
        public string JourCadeau = "", JourPub = "";
    }

    sealed class Ecurie
    {
        public long Id;
        public string Nom, Tag, Devise;
        public bool Ouverte;
        public Compte Patron;
        public int Points;
        public readonly List<Compte> Membres = new List<Compte>(), Demandes = new List<Compte>();
        public readonly HashSet<Compte> Seconds = new HashSet<Compte>();
        /// <summary>Duels contre chaque écurie rivale : gagnés, perdus, nuls.</summary>
        public readonly Dictionary<Ecurie, int[]> Rivales = new Dictionary<Ecurie, int[]>();
    }

    sealed class Refus : Exception
    {
        public readonly int Statut;
        public Refus(string message, int statut = 400) : base(message) { Statut = statut; }
    }

    sealed class Defi
    {
        public string Titre, Mode;
        public int Cible, Xp;
        public Func<Course, int> Compte;
    }

    public sealed class ServiceCompte
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly string[] Divisions = { "Placement", "Bronze", "Argent", "Or", "Platine", "Diamant", "Élite" };
        static readonly int[] Seuils = { 0, 0, 1050, 1150, 1300, 1500, 1750 };
        const int NiveauMax = 60, Paliers = 30, XpParPalier = 250, PiecesParJeton = 100, Cadeau = 20, PubsParJour = 5, PiecesParPub = 15, EntrainementMax = 12;
        static readonly Dictionary<string, int> Prix = new Dictionary<string, int>
        {
            ["couleurs-metal"] = 110, ["couleurs-pastel"] = 90, ["couleurs-nuit"] = 120, ["motifs-pois"] = 130,
            ["motifs-chevrons"] = 130, ["motifs-toque"] = 90, ["emojis-fete"] = 80, ["feu-artifice"] = 150,
            ["confettis"] = 60, ["entrainement"] = 120,
        };
        static bool Gagnee(Course c) => c.Place == 1 && !c.Disqualifie;
        static bool Podium(Course c) => c.Place >= 1 && c.Place <= 3 && !c.Disqualifie;
        /// <summary>Le premier défi revient chaque jour ; deux autres tournent.</summary>
        static readonly Defi[] Defis =
        {
            new Defi { Titre = "Courir trois courses", Mode = "tous", Cible = 3, Xp = 60, Compte = c => 1 },
            new Defi { Titre = "Gagner une course", Mode = "tous", Cible = 1, Xp = 100, Compte = c => Gagnee(c) ? 1 : 0 },
            new Defi { Titre = "Monter deux fois sur le podium", Mode = "tous", Cible = 2, Xp = 80, Compte = c => Podium(c) ? 1 : 0 },
            new Defi { Titre = "Dépasser quinze chevaux", Mode = "tous", Cible = 15, Xp = 80, Compte = c => c.Depassements },
            new Defi { Titre = "Courir une course de fond (2 850 m et plus)", Mode = "tous", Cible = 1, Xp = 60, Compte = c => c.Distance >= 2850 ? 1 : 0 },
            new Defi { Titre = "Courir deux courses", Mode = "public", Cible = 2, Xp = 120, Compte = c => 1 },
            new Defi { Titre = "Finir deux courses sans faute", Mode = "tous", Cible = 2, Xp = 60, Compte = c => c.Disqualifie ? 0 : 1 },
        };
        static readonly (string Titre, int Xp, Func<List<Course>, bool> Obtenu)[] ListeSucces =
        {
            ("Première course", 50, j => j.Count >= 1),
            ("Première victoire", 100, j => j.Any(Gagnee)),
            ("Dix courses", 100, j => j.Count >= 10),
            ("Dix victoires", 300, j => j.Count(Gagnee) >= 10),
            ("Cinquante courses", 300, j => j.Count >= 50),
            ("Cent chevaux dépassés", 200, j => j.Sum(c => c.Depassements) >= 100),
            ("Première réunion publique", 100, j => j.Any(c => c.Publique)),
            ("Victoire en réunion publique", 200, j => j.Any(c => c.Publique && Gagnee(c))),
        };

        readonly object _verrou = new object();
        readonly List<Compte> _comptes = new List<Compte>();
        readonly List<Ecurie> _ecuries = new List<Ecurie>();
        HttpListener _ecoute;
        long _dernierId;
        string _saison;

        /// <summary>L'heure du service (UTC) ; un essai peut l'avancer pour changer de jour ou de saison.</summary>
        public Func<DateTime> Horloge = () => DateTime.UtcNow;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            new ServiceCompte().Demarrer(port);
            Console.WriteLine("Service des comptes (stand-in) : http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Demarrer(int port)
        {
            _ecoute = new HttpListener();
            _ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _ecoute.Start();
            new Thread(Ecouter) { IsBackground = true }.Start();
        }

        public void Arreter() => _ecoute.Close();

        /// <summary>Le paiement de la voie prestige : aucune requête ne l'ouvre, seul l'appel d'un essai.</summary>
        public void OuvrirPrestige(long id)
        {
            lock (_verrou) ParId(id).Prestige = true;
        }

        /// <summary>
        /// Le résultat d'une course en réunion publique, tel que le serveur de réunion le rapporte :
        /// les comptes dans l'ordre d'arrivée. Il fait la note du classé, les points et les duels
        /// des écuries, les événements et les défis « en réunion publique ».
        /// </summary>
        public void ReunionPublique(params long[] arrivee)
        {
            lock (_verrou)
            {
                Saisonner();
                List<Compte> coureurs = arrivee.Select(ParId).ToList();
                int n = coureurs.Count;
                for (int i = 0; i < n; i++)
                {
                    Compte c = coureurs[i];
                    c.Journal.Add(new Course { Quand = Horloge(), Publique = true, Place = i + 1, Partants = n });
                    c.Note = Math.Max(0, c.Note + 10 * (n - 1 - 2 * i));
                    c.CoursesClassees++;
                    if (c.Placement > 0) c.Placement--;
                    if (c.Ecurie != null) { c.PointsEcurie += n - i; c.Ecurie.Points += n - i; }
                }
                // Deux écuries dans la même course s'affrontent : la meilleure place moyenne gagne.
                var moyennes = coureurs.Where(c => c.Ecurie != null).GroupBy(c => c.Ecurie)
                    .Select(g => (Ecurie: g.Key, Moyenne: g.Average(c => coureurs.IndexOf(c)))).ToList();
                foreach (var (e1, m1) in moyennes)
                    foreach (var (e2, m2) in moyennes)
                        if (e1 != e2)
                        {
                            if (!e1.Rivales.TryGetValue(e2, out int[] duels)) e1.Rivales[e2] = duels = new int[3];
                            duels[m1 < m2 ? 0 : m1 > m2 ? 1 : 2]++;
                        }
            }
        }

        void Ecouter()
        {
            while (_ecoute.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _ecoute.GetContext(); }
                catch (Exception) { return; }
                int statut = 200;
                string texte;
                try
                {
                    string corps = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Demande d = corps.Length > 0 ? JsonSerializer.Deserialize<Demande>(corps, Json) : new Demande();
                    lock (_verrou) texte = Repondre(ctx.Request.Url.AbsolutePath.Trim('/'), d);
                }
                catch (Refus r) { statut = r.Statut; texte = r.Message; }
                catch (Exception e) { statut = 500; texte = "Le service n'a pas pu répondre : " + e.Message; }
                try
                {
                    byte[] octets = Encoding.UTF8.GetBytes(texte);
                    ctx.Response.StatusCode = statut;
                    ctx.Response.ContentType = (statut == 200 ? "application/json" : "text/plain") + "; charset=utf-8";
                    ctx.Response.OutputStream.Write(octets, 0, octets.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }  // le client est parti
            }
        }

        string Jour() => Horloge().ToString("yyyy-MM-dd");

        Compte ParId(long id) => _comptes.Find(c => c.Id == id);

        string Repondre(string action, Demande d)
        {
            Saisonner();
            if (action == "reunion")
            {
                ReunionPublique(d.Jetons.Select(j => _comptes.Find(c => c.Jeton == j)).Where(c => c != null).Select(c => c.Id).ToArray());
                return "{}";
            }
            var r = new Dictionary<string, object>();
            Compte a = action == "creer" ? Creer(d, r)
                : _comptes.Find(c => c.Jeton == d.Jeton) ?? throw new Refus("Compte inconnu du serveur : créez-le de nouveau depuis MON PROFIL.", 401);
            a.Passage = Horloge();
            int pieces = a.Pieces;
            Compte b;
            Ecurie e = a.Ecurie;
            switch (action)
            {
                case "creer": case "profil": case "boutique": case "cadeau": case "pub": case "mon-ecurie":
                    break;
                case "pseudo":
                    a.Pseudo = PseudoLibre(d.Pseudo, a);
                    break;
                case "solo":
                    a.Journal.Add(new Course { Quand = Horloge(), Place = d.Place, Partants = d.Partants, Distance = d.Distance, Depassements = d.Depassements, Disqualifie = d.Disqualifie });
                    break;
                case "carriere":
                    CarriereRecue car = d.Carriere ?? new CarriereRecue();
                    (a.Courses, a.Victoires, a.Podiums, a.Meilleure) = (car.courses, car.victoires, car.podiums, car.meilleureReduction);
                    // Les pièces gagnées en course depuis le dernier envoi rejoignent le solde.
                    if (a.PiecesVues >= 0 && car.pieces > a.PiecesVues) a.Pieces += car.pieces - a.PiecesVues;
                    a.PiecesVues = car.pieces;
                    break;
                case "amis":
                    break;
                case "ami-demande":
                    b = _comptes.Find(c => c.Pseudo.Equals((d.Pseudo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new Refus("Aucun joueur ne porte ce pseudo.");
                    if (b == a) throw new Refus("C'est votre propre pseudo.");
                    if (a.Amis.Contains(b.Id)) throw new Refus("Vous êtes déjà amis.");
                    // Deux demandes croisées font deux amis.
                    if (a.Demandes.Remove(b.Id)) Lier(a, b);
                    else b.Demandes.Add(a.Id);
                    break;
                case "ami-reponse":
                    if (!a.Demandes.Remove(d.Id)) throw new Refus("Cette demande n'existe plus.");
                    if (d.Oui) Lier(a, ParId(d.Id));
                    break;
                case "ami-retrait":
                    a.Amis.Remove(d.Id);
                    b = ParId(d.Id);
                    if (b != null) { b.Amis.Remove(a.Id); b.Demandes.Remove(a.Id); }
                    break;
                case "ami-invitation":
                    if (!a.Amis.Contains(d.Id)) throw new Refus("Ce joueur n'est pas votre ami.");
                    b = ParId(d.Id);
                    b.Invitations.RemoveAll(i => i.De == a);
                    b.Invitations.Add((a, d.Texte ?? "", Horloge()));
                    break;
                case "classement":
                    r["Tableau"] = Classes().Where(c => d.Texte == "amis" ? c == a || a.Amis.Contains(c.Id) : d.Texte != "pays" || c.Pays == a.Pays)
                        .Take(50).Select((c, i) => new { c.Id, Rang = i + 1, Machine = false, c.Pseudo, DivisionNom = Divisions[Division(c)], c.Note, Courses = c.CoursesClassees }).ToList();
                    r["SaisonTableau"] = _saison;
                    break;
                case "bilan-lu":
                    a.Bilan = null;
                    break;
                case "saisons":
                    r["Saisons"] = a.Saisons;
                    break;
                case "ecuries":
                    List<Ecurie> rangees = EcuriesRangees();
                    r["Ecuries"] = rangees.Where(x => x.Nom.Contains((d.Texte ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => new
                    {
                        x.Id, Rang = rangees.IndexOf(x) + 1, x.Nom, x.Tag, x.Points, Membres = x.Membres.Count,
                        DuelsGagnes = x.Rivales.Values.Sum(v => v[0]), DuelsPerdus = x.Rivales.Values.Sum(v => v[1]), x.Ouverte,
                    }).ToList();
                    break;
                case "ecurie-creation":
                    string nom = (d.Nom ?? "").Trim(), tag = (d.Tag ?? "").Trim().ToUpperInvariant();
                    if (e != null) throw new Refus("Vous avez déjà une écurie.");
                    if (nom.Length < 3 || nom.Length > 24) throw new Refus("Le nom de l'écurie fait de 3 à 24 caractères.");
                    if (tag.Length < 2 || tag.Length > 5) throw new Refus("L'abréviation fait deux à cinq caractères.");
                    if (_ecuries.Any(x => x.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase) || x.Tag == tag)) throw new Refus("Ce nom ou cette abréviation est déjà pris.");
                    e = new Ecurie { Id = ++_dernierId, Nom = nom, Tag = tag, Devise = Devise(d.Texte), Ouverte = d.Oui, Patron = a };
                    _ecuries.Add(e);
                    Entrer(a, e);
                    break;
                case "ecurie-entree":
                    if (e != null) throw new Refus("Vous avez déjà une écurie.");
                    e = _ecuries.Find(x => x.Id == d.Id) ?? throw new Refus("Cette écurie n'existe plus.");
                    if (e.Ouverte) Entrer(a, e);
                    else if (!e.Demandes.Contains(a)) e.Demandes.Add(a);
                    break;
                case "ecurie-reponse":
                    b = Gerant(a).Demandes.Find(m => m.Id == d.Id) ?? throw new Refus("Cette demande n'existe plus.");
                    e.Demandes.Remove(b);
                    if (d.Oui && b.Ecurie == null) Entrer(b, e);
                    break;
                case "ecurie-membre":
                    b = Gerant(a).Membres.Find(m => m.Id == d.Id) ?? throw new Refus("Ce joueur n'est pas dans votre écurie.");
                    // Le patron gère tout le monde ; le second n'exclut que les simples membres.
                    if (b == a || b == e.Patron || (e.Patron != a && (d.Texte != "exclure" || e.Seconds.Contains(b)))) throw new Refus("Vous n'avez pas ce droit.");
                    if (d.Texte == "promouvoir") e.Seconds.Add(b);
                    else if (d.Texte == "retrograder") e.Seconds.Remove(b);
                    else if (d.Texte == "exclure") Sortir(b);
                    else throw new Refus("Action inconnue.");
                    break;
                case "ecurie-reglages":
                    if (e == null || e.Patron != a) throw new Refus("Seul le patron règle l'écurie.");
                    e.Devise = Devise(d.Texte);
                    e.Ouverte = d.Oui;
                    break;
                case "ecurie-depart":
                    if (e == null) throw new Refus("Vous n'avez pas d'écurie.");
                    if (e.Patron == a && e.Membres.Count > 1) throw new Refus("patron-doit-passer-la-main");
                    Sortir(a);
                    if (e.Membres.Count == 0) _ecuries.Remove(e);
                    break;
                case "defis":
                    List<Course> aujourdhui = a.Journal.Where(c => c.Quand.Date == Horloge().Date).ToList();
                    r["JourDesDefis"] = Jour();
                    r["DefisDuJour"] = DefisDu(Horloge()).Select(f => new { f.Titre, f.Mode, Fait = Avance(f, aujourdhui) >= f.Cible, Avance = Math.Min(f.Cible, Avance(f, aujourdhui)), f.Cible, f.Xp }).ToList();
                    r["MesSucces"] = ListeSucces.Select(s => new { s.Titre, Obtenu = s.Obtenu(a.Journal), s.Xp }).ToList();
                    break;
                case "pass":
                    break;
                case "palier":
                    if (d.Nombre < 1 || d.Nombre > PalierAtteint(a)) throw new Refus("palier-pas-atteint");
                    if (d.Oui && !a.Prestige) throw new Refus("prestige-pas-ouvert");
                    if (!a.PassPris.Add(Cle(d.Nombre, d.Oui))) throw new Refus("deja-pris");
                    var don = Recompense(d.Nombre, d.Oui);
                    a.Pieces += don.Pieces;
                    a.Jetons += don.Jetons;
                    if (don.Article.Length > 0) a.Achats.Add(don.Article);
                    break;
                case "evenements":
                    DateTime maintenant = Horloge();
                    r["Evenements"] = new[]
                    {
                        Evenement(a, "Championnat du mois", "Chaque course en réunion publique du mois rapporte selon la place : 10 points au vainqueur, 7 au deuxième, 5 au troisième, 1 aux suivants.",
                            c => c.Quand.ToString("yyyy-MM") == _saison, c => c.Place == 1 ? 10 : c.Place == 2 ? 7 : c.Place == 3 ? 5 : 1),
                        Evenement(a, "Défi de la semaine", "Cette semaine, chaque cheval battu en réunion publique vaut un point.",
                            c => c.Quand >= maintenant.Date.AddDays(-(((int)maintenant.DayOfWeek + 6) % 7)), c => c.Partants - c.Place),
                    };
                    break;
                case "reprise":
                    if (a.Reprise) throw new Refus("Les achats de cet appareil sont déjà repris.");
                    a.Reprise = true;
                    a.Pieces += Math.Max(0, d.Nombre);
                    a.Entrainement = Math.Min(EntrainementMax, Math.Max(a.Entrainement, d.Entrainement));
                    foreach (string code in d.Achats ?? new string[0])
                        if (Prix.ContainsKey(code) && code != "entrainement") a.Achats.Add(code);
                    break;
                case "achat":
                    string article = d.Texte ?? "";
                    if (!Prix.TryGetValue(article, out int prix)) throw new Refus("Cet article n'existe pas.");
                    if (article == "entrainement" ? a.Entrainement >= EntrainementMax : a.Achats.Contains(article)) throw new Refus("Vous l'avez déjà.");
                    if (a.Pieces < prix) throw new Refus("Il vous manque " + (prix - a.Pieces) + " pièces.");
                    a.Pieces -= prix;
                    if (article == "entrainement") a.Entrainement++;
                    else a.Achats.Add(article);
                    break;
                case "jetons":
                    if (d.Nombre < 1 || d.Nombre > a.Jetons) throw new Refus("Vous n'avez pas assez de jetons.");
                    a.Jetons -= d.Nombre;
                    a.Pieces += d.Nombre * PiecesParJeton;
                    break;
                case "cadeau-pris":
                    if (a.JourCadeau == Jour()) throw new Refus("La pièce du jour est déjà prise : revenez demain.");
                    a.JourCadeau = Jour();
                    a.Pieces += Cadeau;
                    break;
                case "pub-vue":
                    if (a.JourPub != Jour()) (a.JourPub, a.Pubs) = (Jour(), 0);
                    if (a.Pubs >= PubsParJour) throw new Refus("Plus de réclame aujourd'hui : revenez demain.");
                    a.Pubs++;
                    a.Pieces += PiecesParPub;
                    break;
                default:
                    throw new Refus("Requête inconnue : " + action, 404);
            }
            // L'appareil recopie le solde que le service lui rend : ses pièces sont dès lors celles
            // du compte, il n'a plus rien à lui apporter.
            if (a.Pieces != pieces && action != "carriere") (a.PiecesVues, a.Reprise) = (a.Pieces, true);
            if (action.StartsWith("ami")) Amis(a, r);
            if (action.StartsWith("ecurie-") || action == "mon-ecurie") r["MonEcurie"] = Fiche(a);
            if (action == "pass" || action == "palier") Pass(a, r);
            Profil(a, r);
            Boutique(a, r);
            return JsonSerializer.Serialize(r, Json);
        }

        Compte Creer(Demande d, Dictionary<string, object> r)
        {
            var a = new Compte { Id = ++_dernierId, Pseudo = PseudoLibre(d.Pseudo, null), Pays = d.Pays ?? "", Jeton = Guid.NewGuid().ToString("N") };
            _comptes.Add(a);
            r["Jeton"] = a.Jeton;
            return a;
        }

        string PseudoLibre(string pseudo, Compte a)
        {
            pseudo = (pseudo ?? "").Trim();
            if (pseudo.Length < 3 || pseudo.Length > 18) throw new Refus("Le pseudo fait de 3 à 18 caractères.");
            if (_comptes.Any(c => c != a && c.Pseudo.Equals(pseudo, StringComparison.OrdinalIgnoreCase))) throw new Refus("Ce pseudo est déjà pris.");
            return pseudo;
        }

        static string Devise(string texte)
        {
            texte = (texte ?? "").Trim();
            return texte.Length > 60 ? texte.Substring(0, 60) : texte;
        }

        void Lier(Compte a, Compte b)
        {
            a.Amis.Add(b.Id);
            b.Amis.Add(a.Id);
            b.Demandes.Remove(a.Id);
        }

        bool EnLigne(Compte c) => Horloge() - c.Passage < TimeSpan.FromMinutes(5);

        void Amis(Compte a, Dictionary<string, object> r)
        {
            var liens = a.Demandes.Select(id => (Compte: ParId(id), Lien: "demande-recue"))
                .Concat(a.Amis.Select(id => (Compte: ParId(id), Lien: "ami")))
                .Concat(_comptes.Where(c => c.Demandes.Contains(a.Id)).Select(c => (Compte: c, Lien: "demande-envoyee")));
            r["Amis"] = liens.Select(l => new { l.Compte.Id, l.Compte.Pseudo, Niveau = Niveau(l.Compte).Niveau, EnLigne = EnLigne(l.Compte), l.Lien, Reunion = "" }).ToList();
            a.Invitations.RemoveAll(i => Horloge() - i.Quand > TimeSpan.FromHours(1));
            r["InvitationsRecues"] = a.Invitations.Select(i => new { i.De.Pseudo, i.Code }).ToList();
        }

        // --- Expérience, niveau et défis : tout se compte sur le journal des courses envoyées ---

        static Defi[] DefisDu(DateTime jour)
        {
            int n = (int)(jour.Date - DateTime.UnixEpoch).TotalDays;
            return new[] { Defis[0], Defis[1 + n % 6], Defis[1 + (n + 3) % 6] };
        }

        static int Avance(Defi f, IEnumerable<Course> courses) => courses.Where(c => f.Mode != "public" || c.Publique).Sum(f.Compte);

        /// <summary>L'expérience des courses d'une période et des défis de ses jours.</summary>
        static int XpDes(IEnumerable<Course> courses) =>
            courses.Sum(c => (c.Disqualifie ? 5 : 20 + (Gagnee(c) ? 30 : Podium(c) ? 15 : 0)) * (c.Publique ? 2 : 1))
            + courses.GroupBy(c => c.Quand.Date).Sum(j => DefisDu(j.Key).Where(f => Avance(f, j) >= f.Cible).Sum(f => f.Xp));

        static int Marche(int niveau) => 100 * niveau;

        static (int Niveau, int Acquis, int Xp) Niveau(Compte a)
        {
            int xp = XpDes(a.Journal) + ListeSucces.Where(s => s.Obtenu(a.Journal)).Sum(s => s.Xp);
            int niveau = 1, acquis = xp;
            while (niveau < NiveauMax && acquis >= Marche(niveau)) acquis -= Marche(niveau++);
            return (niveau, niveau < NiveauMax ? acquis : 0, xp);
        }

        // --- Le classé : la note des réunions publiques, les divisions et les saisons ---

        static int Division(Compte c)
        {
            if (c.Placement > 0) return 0;
            int k = Seuils.Length - 1;
            while (k > 1 && c.Note < Seuils[k]) k--;
            return k;
        }

        List<Compte> Classes() => _comptes.Where(c => c.Placement == 0 && c.CoursesClassees > 0).OrderByDescending(c => c.Note).ThenBy(c => c.Id).ToList();

        /// <summary>Au changement de mois : bilan de la saison finie, note à mi-chemin de 1000, écuries remises à zéro.</summary>
        void Saisonner()
        {
            string saison = Horloge().ToString("yyyy-MM");
            if (_saison != null && saison != _saison)
            {
                List<Compte> classes = Classes();
                foreach (Compte c in _comptes)
                {
                    if (classes.Contains(c))
                    {
                        int fin = Division(c);
                        c.Bilan = new Bilan
                        {
                            Saison = _saison, Mouvement = Math.Sign(fin - c.DivisionDebut), DivisionAvant = Divisions[c.DivisionDebut],
                            DivisionNom = Divisions[fin], Rang = classes.IndexOf(c) + 1, Note = c.Note, Courses = c.CoursesClassees,
                        };
                        c.Saisons.Add(new { Saison = _saison, c.Bilan.Rang, c.Bilan.DivisionNom });
                    }
                    c.Note = 1000 + (c.Note - 1000) / 2;
                    c.CoursesClassees = 0;
                    c.DivisionDebut = Division(c);
                    c.PointsEcurie = 0;
                }
                foreach (Ecurie e in _ecuries) { e.Points = 0; e.Rivales.Clear(); }
            }
            _saison = saison;
        }

        // --- Les écuries de joueurs ---

        List<Ecurie> EcuriesRangees() => _ecuries.OrderByDescending(e => e.Points).ThenBy(e => e.Id).ToList();

        void Entrer(Compte a, Ecurie e)
        {
            foreach (Ecurie x in _ecuries) x.Demandes.Remove(a);
            e.Membres.Add(a);
            a.Ecurie = e;
            a.PointsEcurie = 0;
        }

        static void Sortir(Compte a)
        {
            a.Ecurie.Membres.Remove(a);
            a.Ecurie.Seconds.Remove(a);
            a.Ecurie = null;
            a.PointsEcurie = 0;
        }

        static Ecurie Gerant(Compte a)
        {
            if (a.Ecurie == null || (a.Ecurie.Patron != a && !a.Ecurie.Seconds.Contains(a))) throw new Refus("Seuls le patron et son second le peuvent.");
            return a.Ecurie;
        }

        object Fiche(Compte a)
        {
            Ecurie e = a.Ecurie;
            if (e == null) return new { Nom = "" };
            return new
            {
                e.Nom, e.Tag, e.Devise, e.Points, Rang = EcuriesRangees().IndexOf(e) + 1, e.Ouverte,
                DuelsGagnes = e.Rivales.Values.Sum(v => v[0]), DuelsPerdus = e.Rivales.Values.Sum(v => v[1]), DuelsNuls = e.Rivales.Values.Sum(v => v[2]),
                MonRole = e.Patron == a ? "patron" : e.Seconds.Contains(a) ? "second" : "membre",
                Membres = e.Membres.Select(m => new
                {
                    m.Id, m.Pseudo, Points = m.PointsEcurie, Niveau = Niveau(m).Niveau, DivisionNom = Division(m) > 0 ? Divisions[Division(m)] : "",
                    EnLigne = EnLigne(m), EstPatron = e.Patron == m, EstSecond = e.Seconds.Contains(m),
                }).ToList(),
                Demandes = e.Demandes.Select(m => new { m.Id, m.Pseudo, Niveau = Niveau(m).Niveau }).ToList(),
                Rivales = e.Rivales.Select(p => new { p.Key.Nom, p.Key.Tag, Gagnes = p.Value[0], Perdus = p.Value[1], Nuls = p.Value[2] }).ToList(),
            };
        }

        // --- Le pass de la saison : un palier tous les XpParPalier points gagnés dans le mois ---

        int PalierAtteint(Compte a) => Math.Min(Paliers, XpDes(a.Journal.Where(c => c.Quand.ToString("yyyy-MM") == _saison)) / XpParPalier);

        string Cle(int palier, bool prestige) => _saison + ":" + palier + (prestige ? "P" : "L");

        /// <summary>Voie libre : un jeton aux paliers impairs, des pièces aux pairs ; prestige : des pièces, des jetons tous les cinq, des tenues.</summary>
        static (int Pieces, int Jetons, string Article) Recompense(int p, bool prestige) => prestige
            ? (50, p % 5 == 0 ? 2 : 0, p == 10 ? "tenues-geometriques" : p == 20 ? "tenues-bandes" : p == 30 ? "tenues-prestige" : "")
            : (p % 2 == 0 ? 30 : 0, p % 2, p == 10 ? "tenues-classiques" : "");

        void Pass(Compte a, Dictionary<string, object> r)
        {
            int xp = XpDes(a.Journal.Where(c => c.Quand.ToString("yyyy-MM") == _saison)), palier = PalierAtteint(a);
            r["PassPalier"] = palier;
            r["PassPaliers"] = Paliers;
            r["PassSaison"] = _saison;
            r["PassPrestige"] = a.Prestige;
            r["PassEncaissementOuvert"] = false;
            r["PassXpParPalier"] = XpParPalier;
            r["PassDansLePalier"] = palier < Paliers ? xp - palier * XpParPalier : 0;
            r["PassListe"] = Enumerable.Range(1, Paliers).Select(p => new { Palier = p, Atteint = p <= palier, Libre = Don(a, p, false), Prestige = Don(a, p, true) }).ToList();
        }

        object Don(Compte a, int p, bool prestige)
        {
            var don = Recompense(p, prestige);
            return new { Pris = a.PassPris.Contains(Cle(p, prestige)), don.Pieces, don.Jetons, don.Article };
        }

        object Evenement(Compte a, string nom, string explication, Func<Course, bool> periode, Func<Course, int> points)
        {
            var lignes = _comptes.Select(c => (Compte: c, Courses: c.Journal.Where(x => x.Publique && periode(x)).ToList()))
                .Where(t => t.Courses.Count > 0).Select(t => (t.Compte, Points: t.Courses.Sum(points), Nombre: t.Courses.Count))
                .OrderByDescending(t => t.Points).ThenBy(t => t.Compte.Id).ToList();
            int moi = lignes.FindIndex(t => t.Compte == a);
            return new
            {
                Nom = nom, Explication = explication, MonRang = moi + 1, MesPoints = moi >= 0 ? lignes[moi].Points : 0,
                Lignes = lignes.Take(8).Select((t, i) => new { Joueur = t.Compte.Id, Rang = i + 1, t.Compte.Pseudo, t.Points, Courses = t.Nombre }).ToList(),
            };
        }

        void Profil(Compte a, Dictionary<string, object> r)
        {
            var (niveau, acquis, xp) = Niveau(a);
            List<Course> publiques = a.Journal.Where(c => c.Publique).ToList();
            int courses = a.Courses + publiques.Count, victoires = a.Victoires + publiques.Count(Gagnee);
            int division = Division(a);
            r["Id"] = a.Id;
            r["Pseudo"] = a.Pseudo;
            r["Niveau"] = niveau;
            r["Xp"] = xp;
            r["Acquis"] = acquis;
            r["Marche"] = niveau < NiveauMax ? Marche(niveau) : 0;
            r["Courses"] = courses;
            r["Victoires"] = victoires;
            r["Podiums"] = a.Podiums + publiques.Count(Podium);
            r["TauxVictoire"] = courses > 0 ? 100.0 * victoires / courses : 0.0;
            r["MeilleureReduction"] = a.Meilleure;
            r["Division"] = division;
            r["DivisionNom"] = Divisions[division];
            r["Note"] = a.Note;
            r["Rang"] = Classes().IndexOf(a) + 1;
            r["Placement"] = a.Placement;
            r["CoursesClassees"] = a.CoursesClassees;
            r["Saison"] = _saison;
            r["Bilan"] = a.Bilan ?? new Bilan();
            r["EcurieId"] = a.Ecurie?.Id ?? 0;
            r["EcurieNom"] = a.Ecurie?.Nom ?? "";
            r["EcurieTag"] = a.Ecurie?.Tag ?? "";
            r["DemandesEnAttente"] = a.Demandes.Count;
            r["Jetons"] = a.Jetons;
        }

        void Boutique(Compte a, Dictionary<string, object> r)
        {
            bool cadeau = a.JourCadeau != Jour();
            r["Pieces"] = a.Pieces;
            r["Entrainement"] = a.Entrainement;
            r["Articles"] = a.Achats.Select(code => new { Code = code, Quantite = 1 }).ToList();
            r["BoutiqueReprise"] = a.Reprise;
            r["PiecesParJeton"] = PiecesParJeton;
            r["CadeauAPrendre"] = cadeau;
            r["CadeauAttendu"] = cadeau ? Cadeau : 0;
            r["PubOuverte"] = true;
            r["PubReste"] = PubsParJour - (a.JourPub == Jour() ? a.Pubs : 0);
            r["PubPieces"] = PiecesParPub;
        }
    }
}
