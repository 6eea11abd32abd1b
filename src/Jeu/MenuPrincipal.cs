/*
 * Runs the main menu scene, using a single track (Grand-Bois) built once as the backdrop. Start
 * builds the track, its decor and every screen through Preparer, then opens the home screen. Each
 * frame, Update adapts the layout, polls lists, friends and the quick race, and sways the
 * background camera along the finish straight. It also moves from home to the online screen when
 * the session is on autopilot. MontrerEcran maps a screen number to a fill step followed by
 * Afficher. The static choices are shared by every instance and outlive any one of them, while
 * warm-up and level are kept in PlayerPrefs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le menu principal : un décor de piste en arrière-plan, survolé par une caméra de fond,
    /// et les écrans d'accueil, de choix de la course, d'écurie et de jeu en ligne.
    /// </summary>
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>La scène de la course.</summary>
        public const string SceneCourse = "Course";

        /// <summary>
        /// Static, so the discipline and track-size choices survive when this menu object is
        /// destroyed and a new one is created.
        /// </summary>
        private static bool _monteChoisi, _petiteChoisie;
        /// <summary>
        /// Passed back to ChoisirFormat whenever screen 2 opens, so the course-choice screen
        /// reopens on the last format.
        /// </summary>
        private static int _formatChoisi;

        /// <summary>
        /// Handed to PisteMaillage.Construire in Preparer to skin the backdrop track.
        /// </summary>
        public Material machefer, herbe, lice, tribune;
        public DecorPiste decor;
        /// <summary>La caméra de fond que le menu pilote pendant qu'il est affiché.</summary>
        public Camera cameraMenu;

        private GameObject _boutonAttele, _boutonMonte, _boutonGrande, _boutonPetite;
        private Text _resumeCourse;

        /// <summary>
        /// Stays null until Preparer runs, which makes it the build-once guard. PlacerCamera also
        /// skips its work while it is null.
        /// </summary>
        private Piste _piste;
        private Transform _decor;
        private Canvas _canvas;
        private Font _police;
        private GameObject _accueil, _choix, _ecurie, _enLigne, _salon, _driver, _miseAJour, _legendes;
        private Text _legendeEpoque, _legendeNom, _legendeConditions, _legendeRecit, _legendeChampion, _legendeRecord;
        private CourseLegende _legendeChoisie;
        /// <summary>
        /// Static like the other choices, so the night setting is kept across menu instances.
        /// </summary>
        private static bool _nuitChoisie;
        private Text _texteNuit, _texteEchauffement;
        private Text _titreCarteCheval;
        /// <summary>
        /// Static as well, so the chosen shoeing outlives this component.
        /// </summary>
        private static int FerrureChoisie;

        private CanvasScaler _echelle;
        private RectTransform _voile;
        private Text _logo, _sousTitre, _nomEcran;
        private GameObject _filetGauche, _filetDroit;
        private GameObject _tuileJouer, _tuileEnLigne, _tuileLegendes, _tuileChoix, _tuileEcurie, _tuileDriver,
                           _tuileBoutique, _tuileParametres, _tuileQuitter, _tuilePass, _tuileEvenements, _tuileClasse;
        // Les tuiles masquées sur l'accueil.
        private const bool PassVisible = false;
        private const bool LegendesVisibles = false;
        private const bool EvenementsVisibles = false;
        private const bool JouerVisible = false;
        // Pas de rangée secondaire de tuiles sur l'accueil.
        private const bool RangeeSecondaire = false;

        private Transform _colonneGauche, _colonneDroite;
        private Transform _basParametres;
        private RectTransform _carteCredits, _boutonCredits, _boutonRetourParametres, _noteParametres;
        private float _hauteurColonneGauche, _hauteurColonneDroite;
        private RectTransform _lignePseudo, _cartePrivee, _carteCode, _cartePubliques, _panneauClassement, _panneauServeur;
        private GameObject _boutonRetourEnLigne, _boutonClassement, _boutonServeur, _boutonAmisEnLigne, _boutonClasseEnLigne;
        private int _ongletReunion;
        // Le sens du menu (null avant la première bascule).
        private bool? _portraitMenu;
        private bool _ferrureMontree;
        private GameObject _conditions;
        private RectTransform _ficheCheval;
        private Text _ferrureTitre;
        private Text _ferrureConseil;
        private Text _ferrureReunionTitre;
        private GameObject _boutique;
        private Text _boutiquePieces;
        private Text _accueilPieces;
        private Image _pastillePieces;
        private Image _bandeauJoueur;
        private bool _piecePrenante;
        private GameObject _boutonPub;
        private bool _reunionDeNuit, _reunionPrivee, _reunionEgale, _reunionEchauffement;
        private GameObject _boutonReunionNuit, _boutonReunionPrivee, _boutonReunionEgale, _boutonReunionEchauffement;
        private Text _classementGeneral, _aucuneReunion, _titreTableau;
        private GameObject _boutonRecords;
        private bool _voirRecords;
        private float _prochainesListes;
        private ChampTexte _champCheval;
        private Text _texteCouleurs, _statistiques;
        private float _temps;
        private Text _chevalNom, _chevalProfil, _chevalDescription, _chevalDetails;
        private Text _texteChoisir;
        private int _specialiteRegardee;
        private Text _specialiteNom, _specialiteAide;
        private GameObject _retourEcurie, _fermerFiche, _boutonChoisirCheval, _barreRetour;
        private Text _barreRetourTexte;
        private UnityEngine.UI.Button _barreRetourBouton;
        private bool _ficheEnFenetre;
        private Text _etDiscipline, _etPiste, _etDistance, _etPartants, _etNiveau;
        private GameObject _boutonCourir, _boutonNuit, _boutonChauffe, _retourChoix, _boutonRegarder;
        private int _chevalRegarde;
        private Text _titreEcurie;
        private GameObject _boutonRetirer;
        private bool _avantCourse;
        private Offre _offreAttendue;
        private GameObject _ecranPrecedent;
        private ChampTexte _champPseudo, _champCode, _champAdresse, _champCompte;
        private GameObject _profil, _profilCreer, _profilChanger;
        private Text _profilTitre, _profilNiveau, _profilXp;
        private Text _profilPalmares, _profilEtat, _accueilJoueur;
        private Text[] _profilChiffres;
        private RectTransform _profilJauge, _profilJaugeFond;
        private Text _salonCode, _salonDetail, _salonJoueurs, _salonAide, _salonStatut, _textePret, _texteLancer;
        private GameObject _boutonPret, _boutonLancer;
        private Text _salonCheval, _salonChevalProfil;
        private GameObject _boutonChangerCheval, _carteCheval;
        private GameObject _boutonChauffeEcurie, _boutonChangerTenue;
        private bool _chevalPourReunion, _tenuePourReunion;
        private GameObject[] _boutonsOuverts;
        private bool[] _enCoursOuverts;

        private const float LargeurPortrait = 1200f;

        private GameObject _amis;
        private ChampTexte _champAmi;
        private Text _amisStatut, _amisAide, _amisTitreInvitations, _amisAucuneInvitation;
        private float _prochainsAmis;
        private GameObject _retourAmis;

        private GameObject _classement, _retourDepuisClassement;
        private Text _classementTitre, _classementStatut, _classementMoi;

        private GameObject _bilanSaison, _boutonBilanVu;
        private Text _bilanTitre, _bilanTexte;

        private GameObject _ecuries, _retourDepuisEcuries, _sansEcurie, _monEcurie;
        private ChampTexte _champRechercheEcurie, _champNomEcurie, _champTagEcurie, _champDeviseEcurie;
        private Text _ecurieStatut, _ecurieTitre, _ecurieDevise, _ecurieChiffres, _ecurieAucune;
        private Text _titreRivales, _aucuneRivale;
        private GameObject _boutonOuverture, _boutonDevise, _boutonQuitterEcurie;

        private GameObject _defis, _retourDepuisDefis;
        private Text _defisStatut, _defisJour, _defisSaisons;

        private GameObject _pass, _retourDepuisPass, _boutonPrestige;
        private Text _passTitre, _passSaison, _passAvancement, _passStatut, _passProchain;
        private Image _passPastillePrestige;
        private GameObject _passRondProchain;
        private Text _passPrestigeTexte;
        private RectTransform _passJauge, _passJaugeFond;
        private int _premierPalierMontre;

        private GameObject _evenements, _retourDepuisEvenements;
        private Text _evenementTitre, _evenementTexte, _evenementMoi, _evenementStatut;
        private int _evenementChoisi;
        private bool _courseRapide;
        private float _courseRapideDepuis;

        private Text _statutEnLigne;
        private Text _etCourses, _etOptions;
        private GameObject _boutonCreerPartie;
        private GameObject _ongletCouleurs, _ongletEquipement;
        private RawImage _apercuCasaque, _apercuToque;
        private Texture2D _textureCasaque, _textureToque;
        private Text _texteMotifCasaque, _texteMotifToque, _texteOeilleres;
        private RectTransform _apercuTenue;
        private Text _aideEquipement;
        private GameObject _parametres;
        private Transform _colonneSon;
        private int _ongletParametres;
        private Text _boutiqueStatut, _boutiqueJetons;
        private GameObject _boutonChanger;
        private int _familleBoutique;
        private const float MargePortrait = 26f;
        private const float HauteurAuDoigt = 96f;
        private RectTransform _zoneSure;
        private const float BandeEcran = 640f, BandeTelephone = 1000f;
        private const int PlancherDuDoigt = 40;

        /// <summary>L'échauffement avant la course, retenu dans les réglages.</summary>
        private static bool EchauffementChoisi
        {
            // Stored as an int: any nonzero value reads as true, and a missing key gives 0, so
            // warm-up starts off.
            get { return PlayerPrefs.GetInt("reglages.echauffement", 0) != 0; }
            set
            {
                // Save writes the preference at once instead of leaving it until the application
                // quits.
                PlayerPrefs.SetInt("reglages.echauffement", value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>Le niveau de difficulté retenu dans les réglages, de 0 à 3.</summary>
        private static int NiveauChoisi
        {
            // A missing key defaults to 1. Clamping on read as well means a stored 7 still comes
            // back as 3.
            get { return Mathf.Clamp(PlayerPrefs.GetInt("reglages.niveau", 1), 0, 3); }
            set
            {
                // Clamped before storing, so setting -2 stores 0.
                PlayerPrefs.SetInt("reglages.niveau", Mathf.Clamp(value, 0, 3));
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Disabling the component on a dedicated server also stops Update, so none of the
        /// per-frame polling runs there.
        /// </summary>
        private void Start()
        {
            // Le serveur dédié n'a pas de menu.
            if (ServeurDedie.Actif) { enabled = false; return; }
            // timeScale is global and persists between scenes, so normal speed is restored before
            // the menu animates.
            Time.timeScale = 1f;
            QualiteAdaptative.DistancesDeRendu(cameraMenu);
            Preparer();
            Luminosite.Appliquer();
            // The callback may fire after the check completes. The null test covers the case where
            // the update banner was never built.
            StartCoroutine(MiseAJour.Verifier(nouvelle =>
            {
                if (_miseAJour != null) _miseAJour.SetActive(nouvelle);
            }));
        }

        /// <summary>
        /// Construit le décor et les écrans une seule fois, puis ouvre l'accueil.
        /// </summary>
        public void Preparer()
        {
            // Guard that makes repeat calls return without building a second track or interface.
            if (_piste != null) return;
            _piste = Hippodrome.Par("Grand-Bois").Construire();
            // The start is placed before meshing, so PisteMaillage receives a track that already
            // has its start set.
            _piste.PoserDepart(2700d);

            // The decor root is parented with worldPositionStays false, so it takes the menu
            // object's local frame.
            _decor = new GameObject("Décor").transform;
            _decor.SetParent(transform, false);
            PisteMaillage.Construire(_piste, _decor, machefer, herbe, lice, tribune, decor, "Grand-Bois", null);
            // The interface must exist before Afficher, since _accueil is only assigned while it
            // is built.
            ConstruireInterface();
            Afficher(_accueil);
        }

        private void Update()
        {
            // Checked every frame, so the back button on the back bar is hidden again whenever
            // something re-enables it while the bar is showing.
            if (_barreRetourBouton != null && _barreRetour != null && _barreRetour.activeSelf
                && _barreRetourBouton.gameObject.activeSelf)
                _barreRetourBouton.gameObject.SetActive(false);
            AdapterEcran();
            SuivreListes();
            SuivreAmis();
            SuivreCourseRapide();
            // Unscaled time keeps the camera moving even when timeScale is 0.
            _temps += Time.unscaledDeltaTime;
            PlacerCamera(_temps);
            var session = SessionEnLigne.Instance;
            // While an online session drives itself, the home screen is replaced by the online
            // screen on the next frame it is seen.
            if (session != null && session.PiloteAuto
                && _accueil != null && _accueil.activeSelf) Afficher(_enLigne);
            if (_enLigne != null)
            {
                // Meeting polling only runs while the online or lobby screen is showing. It relies
                // on _salon being built whenever _enLigne is.
                if (_enLigne.activeSelf || _salon.activeSelf) SuivreReunion();
            }
        }

        /// <summary>
        /// La caméra de fond : elle oscille lentement le long de la ligne d'arrivée et regarde
        /// vers l'extérieur de la piste.
        /// </summary>
        public void PlacerCamera(float temps)
        {
            if (_piste == null || cameraMenu == null) return;
            // The sine swings s by up to 60 m around SFin-70, so s ranges from SFin-130 to
            // SFin-10. With the 0.06 factor, one full sweep takes about 105 s.
            double s = _piste.SFin - 70d + Math.Sin(temps * 0.06) * 60d;
            double bord = PisteMaillage.BordExterieur(_piste);
            // The camera sits at lateral offset -21.2 m and 7 m up. It looks 70 m further along,
            // 25 m beyond the outer edge and 9 m up, so it views the far side of the track.
            Vector3 position = PisteMaillage.MondeMetres(_piste, s, -21.2, 7d);
            Vector3 regard = PisteMaillage.MondeMetres(_piste, s + 70d, bord + 25d, 9d);
            // LookRotation with world up keeps the horizon level while the camera sways.
            cameraMenu.transform.SetPositionAndRotation(position, Quaternion.LookRotation(regard - position, Vector3.up));
        }

        /// <summary>Monte un écran du menu par son numéro.</summary>
        public void MontrerEcran(int ecran)
        {
            // In this chain, numbers 10 to 17 also require their screen to be built. An unbuilt
            // screen or an unknown number falls through to the final else and shows the home
            // screen.
            if (ecran == 1)
            {
                // The horse card is reset to its non-window mode before the stable screen is
                // filled and shown.
                _ficheEnFenetre = false;
                RemplirEcurie();
                Afficher(_ecurie);
                MontrerListeEcurie();
            }
            else if (ecran == 2)
            {
                // Passing true with the remembered format refreshes the choice screen before it
                // appears.
                ChoisirFormat(_formatChoisi, true);
                Afficher(_choix);
            }
            else if (ecran == 3)
            {
                // Uses the last legend shown, otherwise the first in Legendes.Toutes. When that
                // list is empty, MontrerLegende receives null.
                MontrerLegende(_legendeChoisie ?? (Legendes.Toutes.Count > 0 ? Legendes.Toutes[0] : null));
                Afficher(_legendes);
            }
            else if (ecran == 4)
            {
                // Screen 4 calls no Afficher here: it prepares the first entry of Courses and then
                // shows the horse at the stable's draw index.
                AvantLaCourse(Courses[0]);
                MontrerCheval(Ecurie.IndexTirage);
            }
            else if (ecran == 5 || ecran == 6)
            {
                RemplirDriver();
                // Screens 5 and 6 share the driver screen. Onglet gets true only for 6, which
                // picks the other tab.
                Onglet(ecran == 6);
                Afficher(_driver);
            }
            else if (ecran == 7)
            {
                // Settings are refilled each time the screen opens, so it reflects the current
                // values.
                RemplirParametres();
                Afficher(_parametres);
            }
            else if (ecran == 8)
            {
                Afficher(_enLigne);
            }
            else if (ecran == 9)
            {
                // The shop is refilled on every opening, like the other screens that have a fill
                // step.
                RemplirBoutique();
                Afficher(_boutique);
            }
            else if (ecran == 10 && _conditions != null)
            {
                Afficher(_conditions);
            }
            else if (ecran == 11 && _profil != null)
            {
                RemplirProfil();
                Afficher(_profil);
            }
            else if (ecran == 12 && _amis != null)
            {
                RemplirAmis();
                Afficher(_amis);
            }
            else if (ecran == 13 && _classement != null)
            {
                RemplirClassement();
                Afficher(_classement);
            }
            else if (ecran == 14 && _ecuries != null)
            {
                RemplirEcuries();
                Afficher(_ecuries);
            }
            else if (ecran == 15 && _defis != null)
            {
                RemplirDefis();
                Afficher(_defis);
            }
            else if (ecran == 16 && _pass != null)
            {
                RemplirPass();
                Afficher(_pass);
            }
            else if (ecran == 17 && _evenements != null)
            {
                RemplirEvenements();
                Afficher(_evenements);
            }
            else if (ecran == 18)
            {
                _ficheEnFenetre = false;
                RemplirEcurie();
                Afficher(_ecurie);
                // Same as screen 1, except it opens the first horse of the list instead of showing
                // the list.
                OuvrirChevalDeLaListe(0);
            }
            else if (ecran == 19)
            {
                AvantLaCourse(Courses[0]);
                MontrerCheval(Ecurie.IndexTirage);
                // Same as screen 4, then the first horse of the list is opened on top.
                OuvrirChevalDeLaListe(0);
            }
            else Afficher(_accueil);
        }

        /// <summary>Place le menu devant une caméra donnée.</summary>
        public void AfficherSur(Camera camera)
        {
            // Does nothing until the interface has built the canvas.
            if (_canvas == null) return;
            // Switching to camera space renders the menu through the given camera. planeDistance 1
            // puts the canvas plane one unit in front of it.
            _canvas.renderMode = RenderMode.ScreenSpaceCamera;
            _canvas.worldCamera = camera;
            _canvas.planeDistance = 1f;
        }

        /// <summary>
        /// Le coefficient d'agrandissement du menu selon le sens de l'écran.
        /// </summary>
        private static float AgrandissementMenu(bool portrait)
        {
            // In portrait the menu is scaled by 1.1111112, about 10/9, so an element 900 units
            // wide comes out at about 1000. Landscape stays at 1.
            return portrait ? 1.1111112f : 1f;
        }
    }
}
