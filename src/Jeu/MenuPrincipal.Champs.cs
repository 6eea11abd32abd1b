/*
 * Holds the shared state of the main menu's partial class: fixed-size arrays of Unity UI
 * references for each panel, static data tables for the race offers and the shop catalogue, the
 * palette colours, and dictionaries that store layout values per transform. Many arrays come in
 * groups of equal length, such as the five open-session lines, texts and codes, so one row index
 * reaches the matching object, text and identifier across the group. Fields marked static, such as
 * the chosen field size, the awaited track and two of the saved-layout dictionaries, are shared by
 * every MenuPrincipal instance rather than held per menu.
 */
using System.Collections.Generic;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        // === LES DISTANCES ET LES PARTANTS ===
        private readonly GameObject[] _boutonsDistance = new GameObject[5];
        /// <summary>
        /// Five slots, the same length as _boutonsDistance and as the five entries of
        /// PartantsPossibles.
        /// </summary>
        private readonly GameObject[] _boutonsPartants = new GameObject[5];
        /// <summary>
        /// Holds one int per distance slot. Nothing is assigned here, so every slot starts at zero.
        /// </summary>
        private readonly int[] _indexDistances = new int[5];

        // === LES NIVEAUX ===
        private readonly GameObject[] _boutonsNiveau = new GameObject[4];

        // === LA COMPOSITION DU PROGRAMME ===
        private int _nombreCoursesChoisi = 5;
        /// <summary>
        /// Nine slots for the race-count buttons. The chosen count on the line above starts at 5.
        /// </summary>
        private readonly GameObject[] _boutonsNombreCourses = new GameObject[9];

        // === LE PROGRAMME À PLUSIEURS ===
        private readonly GameObject[] _ongletsReunion = new GameObject[3];
        /// <summary>
        /// Labels for the three tabs in _ongletsReunion, listed in the same order as its slots.
        /// </summary>
        private static readonly string[] NomsOngletsReunion = { "CRÉER", "UN CODE", "PUBLIQUES" };
        /// <summary>
        /// Starts at -1, a value no zero-based index can take. Because it is static, every menu
        /// instance reads and writes the same value.
        /// </summary>
        private static int _terrainAttendu = -1;

        // === LA MISE EN PAGE DU MENU ===
        private readonly Dictionary<Transform, float> _basGauche = new Dictionary<Transform, float>();
        /// <summary>
        /// Stores one Vector2 per menu background, keyed by its RectTransform.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2> _fondsMenu = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Stores an array of positions per RectTransform, so one element can hold several places.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector3[]> _placesMenu =
            new Dictionary<RectTransform, Vector3[]>();
        /// <summary>
        /// Five ascending x positions that pair index by index with the five widths in
        /// ColonnesLargeur. For example, column 1 starts at 92 with width 320 and ends at 412,
        /// before column 2 starts at 424.
        /// </summary>
        private static readonly float[] ColonnesX = { 0f, 92f, 424f, 660f, 820f };
        /// <summary>
        /// Static, so saved positions persist across menu instances for as long as the
        /// RectTransform keys do.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector3> _avantDeuxColonnes =
            new Dictionary<RectTransform, Vector3>();

        // === LA FERRURE ===
        private readonly GameObject[] _boutonsFerrure = new GameObject[4];
        /// <summary>
        /// A second set of four horseshoe buttons, the same length as _boutonsFerrure.
        /// </summary>
        private readonly GameObject[] _boutonsFerrureReunion = new GameObject[4];

        // === LES RÉUNIONS OUVERTES ===
        private readonly GameObject[] _lignesOuvertes = new GameObject[5];
        private readonly Text[] _textesOuvertes = new Text[5];
        /// <summary>
        /// Parallel to the line objects and texts above: index i holds the code shown on
        /// open-session row i.
        /// </summary>
        private readonly string[] _codesOuverts = new string[5];
        private int _versionListesVue = -1;

        // === LE CHEVAL ===
        private readonly Image[] _jauges = new Image[5];
        private readonly Text[] _nomsJauges = new Text[5];
        private readonly Text[] _textesJauges = new Text[5];
        /// <summary>
        /// Five labels, one for each of the five gauge images and texts above, in the same order.
        /// </summary>
        private static readonly string[] NomsJauges = { "VITESSE", "ENDURANCE", "ACCÉLÉRATION", "MENTAL", "SOUS LA SELLE" };
        /// <summary>
        /// Nine specialty buttons.
        /// </summary>
        private readonly GameObject[] _boutonsSpecialites = new GameObject[9];
        private readonly GameObject[] _boutonsChevaux = new GameObject[5];
        private int _versionSalonVue = -1;

        // === LES AMIS ===
        private readonly GameObject[] _lignesAmis = new GameObject[7];
        private readonly Text[] _textesAmis = new Text[7];
        private readonly GameObject[] _boutonsAmisA = new GameObject[7];
        private readonly GameObject[] _boutonsAmisB = new GameObject[7];
        /// <summary>
        /// Friend identifiers are stored as long, one per row of the seven friend lines.
        /// </summary>
        private readonly long[] _idsAmis = new long[7];
        /// <summary>
        /// Each friend row has two buttons, A and B, and each button has its own action string here
        /// and in _actionsAmisB.
        /// </summary>
        private readonly string[] _actionsAmisA = new string[7];
        private readonly string[] _actionsAmisB = new string[7];
        /// <summary>
        /// One string per friend row, in the same seven-row layout as the ids and actions.
        /// </summary>
        private readonly string[] _reunionsAmis = new string[7];
        private readonly GameObject[] _lignesInvitations = new GameObject[3];
        private readonly Text[] _textesInvitations = new Text[3];
        /// <summary>
        /// Three invitation codes, one for each invitation line and text.
        /// </summary>
        private readonly string[] _codesInvitations = new string[3];

        // === LE CLASSEMENT ===
        private readonly GameObject[] _lignesClassement = new GameObject[8];
        /// <summary>
        /// The first of five text columns for the eight leaderboard rows: rank, pseudonym,
        /// division, rating and races.
        /// </summary>
        private readonly Text[] _rangsClassement = new Text[8];
        private readonly Text[] _pseudosClassement = new Text[8];
        private readonly Text[] _divisionsClassement = new Text[8];
        private readonly Text[] _notesClassement = new Text[8];
        private readonly Text[] _coursesClassement = new Text[8];
        private readonly GameObject[] _ongletsClassement = new GameObject[3];
        /// <summary>
        /// Each of the three leaderboard tabs has a matching underline object at the same index.
        /// </summary>
        private readonly GameObject[] _soulignesClassement = new GameObject[3];
        /// <summary>
        /// Starts as an empty string until a scope is assigned.
        /// </summary>
        private string _porteeClassement = "";

        // Les sept paliers de divisions.
        private readonly GameObject[] _lignesDivisions = new GameObject[7];
        private readonly Text[] _nomsDivisions = new Text[7];
        /// <summary>
        /// Seven tier names and seven thresholds, one for each tier line.
        /// </summary>
        private readonly Text[] _seuilsDivisions = new Text[7];

        // === LES ÉCURIES ===
        private readonly GameObject[] _lignesEcuries = new GameObject[5];
        private readonly Text[] _textesEcuries = new Text[5];
        private readonly GameObject[] _boutonsEcuries = new GameObject[5];
        /// <summary>
        /// Stable identifiers, one per stable row, typed long like the friend ids.
        /// </summary>
        private readonly long[] _idsEcuries = new long[5];
        private readonly GameObject[] _lignesMembres = new GameObject[6];
        private readonly Text[] _textesMembres = new Text[6];
        private readonly GameObject[] _boutonsMembresA = new GameObject[6];
        private readonly GameObject[] _boutonsMembresB = new GameObject[6];
        /// <summary>
        /// Member rows follow the friend pattern: an id plus two buttons, each with an action
        /// string.
        /// </summary>
        private readonly long[] _idsMembres = new long[6];
        private readonly string[] _actionsMembresA = new string[6];
        private readonly string[] _actionsMembresB = new string[6];
        private readonly GameObject[] _lignesDemandesEcurie = new GameObject[2];
        private readonly Text[] _textesDemandesEcurie = new Text[2];
        /// <summary>
        /// Two pending stable requests, each with a line, a text and an id.
        /// </summary>
        private readonly long[] _idsDemandesEcurie = new long[2];

        // === LES OBJECTIFS ===
        private readonly Text[] _lignesRivales = new Text[4];
        private readonly GameObject[] _lignesDefis = new GameObject[3];
        private readonly Text[] _titresDefis = new Text[3];
        private readonly Text[] _avancesDefis = new Text[3];
        /// <summary>
        /// Progress bars for the three challenges, stored as RectTransform and not Image.
        /// </summary>
        private readonly RectTransform[] _jaugesDefis = new RectTransform[3];

        // === LE DOSSIER & LES SUCCÈS ===
        private readonly Image[] _pastillesSucces = new Image[15];
        private readonly Text[] _valeursSucces = new Text[15];
        /// <summary>
        /// Fifteen achievements, each with a badge image, a value text and a line text.
        /// </summary>
        private readonly Text[] _lignesSucces = new Text[15];
        /// <summary>
        /// An explicit empty parameterless constructor. Unity creates MonoBehaviour instances
        /// itself through AddComponent, not through new.
        /// </summary>
        public MenuPrincipal() { }

        /// <summary>
        /// Thirteen offers. Six have monte set, four have petite set, and field sizes are always 12
        /// or 14, both of which appear in PartantsPossibles.
        /// </summary>
        private static readonly Offre[] Courses =
        {
            new Offre { nom = "Prix du Mâchefer", distance = 2700f, volte = true, partants = 12, allocation = 40000L },
            new Offre { nom = "Prix des Allées", distance = 2100f, volte = false, partants = 12, allocation = 25000L },
            new Offre { nom = "Prix de l'Élastique", distance = 2200f, volte = true, partants = 12, allocation = 30000L },
            new Offre { nom = "Grand Prix de la Tribune", distance = 2850f, volte = true, partants = 14, allocation = 90000L },
            new Offre { nom = "Marathon d'Hiver", distance = 4150f, volte = true, partants = 14, allocation = 120000L },
            new Offre { nom = "Prix de la Pelouse", distance = 2100f, volte = false, partants = 12, allocation = 28000L, petite = true },
            new Offre { nom = "Prix des Lanternes", distance = 2850f, volte = true, partants = 12, allocation = 35000L, petite = true },
            new Offre { nom = "Prix du Petit Tour", distance = 2175f, volte = false, partants = 12, allocation = 30000L, monte = true, petite = true },
            new Offre { nom = "Prix des Lampadaires", distance = 2850f, volte = true, partants = 12, allocation = 38000L, monte = true, petite = true },
            new Offre { nom = "Prix des Étriers", distance = 2175f, volte = false, partants = 12, allocation = 30000L, monte = true },
            new Offre { nom = "Prix de la Cravache", distance = 2175f, volte = true, partants = 12, allocation = 30000L, monte = true },
            new Offre { nom = "Prix de la Selle", distance = 2700f, volte = true, partants = 14, allocation = 45000L, monte = true },
            new Offre { nom = "Grand Prix des Cavaliers", distance = 2850f, volte = true, partants = 14, allocation = 80000L, monte = true }
        };

        /// <summary>
        /// A mutable struct whose booleans default to false, so initialisers only name the flags
        /// that are true.
        /// </summary>
        private struct Offre
        {
            public string nom;
            public float distance;
            public bool volte;
            public bool monte;
            public bool petite;
            public int partants;
            /// <summary>
            /// Typed long. The largest value in the table is 120000, for the winter marathon.
            /// </summary>
            public long allocation;
        }

        /// <summary>
        /// Five allowed field sizes. Index 2 holds 12, the same as the static default on the next
        /// line.
        /// </summary>
        private static readonly int[] PartantsPossibles = { 8, 10, 12, 14, 16 };
        private static int _partantsChoisis = 12;

        /// <summary>
        /// Alpha 0.78 makes this backdrop partly see-through. Colours built from three components
        /// get an alpha of 1.
        /// </summary>
        private static readonly Color Fond = new Color(0.04f, 0.06f, 0.08f, 0.78f);
        private static readonly Color Encre = new Color(0.96f, 0.95f, 0.91f);
        /// <summary>
        /// The same RGB as Encre at alpha 0.6, which gives a faded version of the ink colour.
        /// </summary>
        private static readonly Color Pale = new Color(0.96f, 0.95f, 0.91f, 0.6f);
        private static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        private static readonly Color Rouge = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Vert = new Color(0.34f, 0.76f, 0.48f);
        private static readonly Color Sombre = new Color(0.08f, 0.08f, 0.10f);
        /// <summary>
        /// Four level names, the same count as _boutonsNiveau.
        /// </summary>
        private static readonly string[] NomsNiveaux = { "FACILE", "NORMAL", "DIFFICILE", "CHAMPION" };
        /// <summary>
        /// Five coat names.
        /// </summary>
        private static readonly string[] NomsRobes = { "bai", "bai brun", "alezan", "noir", "gris" };

        // === L'ÉCURIE SUR TÉLÉPHONE ===
        private float _basEcurieTelephone = -1000f;

        // === LE PASS ===
        private readonly GameObject[] _lignesPass = new GameObject[6];
        private readonly Text[] _numerosPass = new Text[6];
        private readonly Image[] _rondsPass = new Image[6];
        /// <summary>
        /// One int per pass row, next to the row's number text and circle image.
        /// </summary>
        private readonly int[] _paliersMontres = new int[6];

        // Chaque ligne porte deux tuiles : l'étape gratuite et l'étape Prestige.
        private readonly GameObject[] _tuilesLibrePass = new GameObject[6];
        /// <summary>
        /// Each prestige tile and text sits at the same index as its free-tier counterpart and its
        /// pass row.
        /// </summary>
        private readonly GameObject[] _tuilesPrestigePass = new GameObject[6];
        private readonly Text[] _textesLibrePass = new Text[6];
        private readonly Text[] _textesPrestigePass = new Text[6];

        // === L'ÉVÉNEMENT ===
        private readonly GameObject[] _ongletsEvenement = new GameObject[2];
        /// <summary>
        /// Eight event ranking rows with rank, pseudonym, points and races columns, shown under two
        /// tabs.
        /// </summary>
        private readonly GameObject[] _lignesEvenement = new GameObject[8];
        private readonly Text[] _rangsEvenement = new Text[8];
        private readonly Text[] _pseudosEvenement = new Text[8];
        private readonly Text[] _pointsEvenement = new Text[8];
        private readonly Text[] _coursesEvenement = new Text[8];

        // === LES RÉGLAGES ===
        private readonly List<PastilleVerrou> _verrous = new List<PastilleVerrou>();

        /// <summary>
        /// Each entry pairs an Outline with a predicate that decides whether that choice counts as
        /// selected.
        /// </summary>
        private readonly List<PastilleChoix> _pastilles = new List<PastilleChoix>();

        private readonly GameObject[] _ongletsParametres = new GameObject[3];
        /// <summary>
        /// A list of parameterless callbacks stored for the settings panel, next to its three tabs.
        /// </summary>
        private readonly List<System.Action> _rafraichirParametres = new List<System.Action>();

        // === LA BOUTIQUE ===
        private readonly GameObject[] _ongletsBoutique = new GameObject[4];
        private readonly GameObject[] _lignesBoutique = new GameObject[5];
        private readonly Text[] _nomsBoutique = new Text[5];
        private readonly Text[] _detailsBoutique = new Text[5];
        private readonly GameObject[] _boutonsBoutique = new GameObject[5];
        private readonly string[] _codesBoutique = new string[5];
        /// <summary>
        /// Four family labels that match, string for string, the Famille values used in
        /// CatalogueBoutique.
        /// </summary>
        private static readonly string[] FamillesBoutique =
        {
            "COULEURS", "MOTIFS", "CÉLÉBRATIONS", "CHEVAL"
        };
        /// <summary>
        /// Shorter labels in the same order as FamillesBoutique. Only the third one differs.
        /// </summary>
        private static readonly string[] FamillesCourtes =
        {
            "COULEURS", "MOTIFS", "FÊTES", "CHEVAL"
        };

        // Le catalogue, un article par code.
        private sealed class ArticleBoutique
        {
            public string Code;
            public string Famille;
            public string Nom;
            public string Description;
            public int Prix;
            /// <summary>
            /// Defaults to 1, so an article that does not set Maximum keeps this limit. Only
            /// "entrainement" overrides it, with 12.
            /// </summary>
            public int Maximum = 1;
        }

        /// <summary>
        /// Ten articles: three colours, three patterns, three celebrations and one horse item.
        /// Every Code in this table is distinct.
        /// </summary>
        private static readonly ArticleBoutique[] CatalogueBoutique =
        {
            new ArticleBoutique { Code = "couleurs-metal", Famille = "COULEURS", Nom = "COULEURS MÉTAL", Prix = 110, Description = "Or, argent et bronze pour la casaque et la toque." },
            new ArticleBoutique { Code = "couleurs-pastel", Famille = "COULEURS", Nom = "COULEURS PASTEL", Prix = 90, Description = "Pêche, menthe et lavande pour la casaque et la toque." },
            new ArticleBoutique { Code = "couleurs-nuit", Famille = "COULEURS", Nom = "COULEURS DE NUIT", Prix = 120, Description = "Prune, sapin et ardoise : des teintes profondes, qui tiennent sous les projecteurs." },
            new ArticleBoutique { Code = "motifs-pois", Famille = "MOTIFS", Nom = "POIS ET DAMIER", Prix = 130, Description = "Deux motifs de casaque en plus : le semis de pois et le damier." },
            new ArticleBoutique { Code = "motifs-chevrons", Famille = "MOTIFS", Nom = "CHEVRONS ET BRETELLES", Prix = 130, Description = "Deux motifs de casaque en plus : les chevrons et les bretelles." },
            new ArticleBoutique { Code = "motifs-toque", Famille = "MOTIFS", Nom = "TOQUES POIS ET CEINTURE", Prix = 90, Description = "Deux motifs de toque en plus : le semis de pois et la ceinture." },
            new ArticleBoutique { Code = "emojis-fete", Famille = "CÉLÉBRATIONS", Nom = "PACK D'ÉMOJIS « FÊTE »", Prix = 80, Description = "Étoile, trophée, clin d'œil et dodo, en plus des huit émojis des réunions en ligne." },
            new ArticleBoutique { Code = "feu-artifice", Famille = "CÉLÉBRATIONS", Nom = "FEU D'ARTIFICE DE VICTOIRE", Prix = 150, Description = "Quand votre cheval gagne, en solo comme en ligne, le ciel s'illumine." },
            new ArticleBoutique { Code = "confettis", Famille = "CÉLÉBRATIONS", Nom = "CONFETTIS SUR LE PODIUM", Prix = 60, Description = "Une pluie de confettis quand vous finissez dans les trois premiers." },
            new ArticleBoutique { Code = "entrainement", Famille = "CHEVAL", Nom = "ENTRAÎNEMENT DU CHEVAL", Prix = 120, Maximum = 12, Description = "Une séance : +1 à toutes les qualités du cheval de la maison, en course solo." }
        };

        /// <summary>
        /// Pairs a contour with the function that reports whether its choice is the current one.
        /// </summary>
        private sealed class PastilleChoix
        {
            public Outline contour;
            public System.Func<bool> choisie;
        }

        /// <summary>
        /// Links an overlay image to the code of a shop article.
        /// </summary>
        private sealed class PastilleVerrou
        {
            public Image voile;
            public string article;
        }

        /// <summary>
        /// Five widths that line up index by index with the x positions in ColonnesX.
        /// </summary>
        private static readonly float[] ColonnesLargeur = { 88f, 320f, 250f, 150f, 160f };

        /// <summary>
        /// Static store of one Vector4 per RectTransform, shared by every instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RectTransform, Vector4> _avantResserrage =
            new System.Collections.Generic.Dictionary<RectTransform, Vector4>();

        /// <summary>
        /// Static store of one Vector2 per RectTransform, also shared across instances.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RectTransform, Vector2> _avantAeration =
            new System.Collections.Generic.Dictionary<RectTransform, Vector2>();
    }
}
