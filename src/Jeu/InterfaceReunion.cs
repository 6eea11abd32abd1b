/*
 * Builds a screen-space overlay in code with a championship standings panel and a "connection
 * lost" panel, then shows or hides them ten times a second from the state of SessionEnLigne. Start
 * finds the CourseJeu, switches the race interface to online mode, and calls Construire, which
 * creates every widget once. After that, Update only toggles visibility, refills the rows when the
 * session's salon version changes, and refreshes the countdown footer. The ready button toggles
 * the player's ready flag through the session, or leaves to the menu once the championship is
 * over. Layout follows screen orientation.
 */
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Salle d'attente d'une réunion multijoueur, et classement entre deux courses.
    /// Le serveur donne, à chaque course, les positions, les points, les gains et l'état
    /// de chacun : l'écran les montre. « Prêt » signale au serveur qu'on attend le départ.
    /// </summary>
    public sealed class InterfaceReunion : MonoBehaviour
    {
        private static readonly Color Fond = new Color(0.04f, 0.06f, 0.08f, 0.86f);
        private static readonly Color FondClair = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color Encre = new Color(0.96f, 0.95f, 0.91f);
        private static readonly Color Pale = new Color(0.96f, 0.95f, 0.91f, 0.55f);
        private static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        private static readonly Color Vert = new Color(0.34f, 0.76f, 0.48f);
        private static readonly Color Rouge = new Color(0.9f, 0.33f, 0.29f);
        private static readonly Color Sombre = new Color(0.08f, 0.08f, 0.10f);

        /// <summary>
        /// Number of row slots created once. Engages past the eighth are not shown, and unused
        /// slots are hidden.
        /// </summary>
        private const int Lignes = 8;

        /// <summary>
        /// Can be set in the inspector; otherwise Start takes it from the same GameObject. Update
        /// does nothing while it is null.
        /// </summary>
        public CourseJeu course;

        private GameObject _panneau;
        private GameObject _coupure;
        private Text _titre;
        private Text _sousTitre;
        private Text _pied;
        private Text _champion;
        /// <summary>
        /// Slot i always shows salon.Engages[i], so the order of Engages is the displayed rank.
        /// </summary>
        private readonly List<Ligne> _lignes = new List<Ligne>();
        private Text _boutonTexte;
        private Text _coupureTexte;
        private Image _bouton;

        /// <summary>
        /// Accumulates unscaled time, so the 0.1 s throttle keeps running when Time.timeScale is
        /// zero.
        /// </summary>
        private float _horloge;
        /// <summary>
        /// Starts at -1 so the first comparison with VersionSalon triggers Remplir, unless the
        /// session's version is itself -1.
        /// </summary>
        private int _versionVue = -1;
        // Échelle et ancre du classement suivent l'orientation de l'écran.
        private CanvasScaler _echelle;
        /// <summary>
        /// Null until the first AdapterEcran, so that call always applies a layout because a bool
        /// never equals null.
        /// </summary>
        private bool? _portrait;

        private void AdapterEcran()
        {
            // Returns until Construire has created the scaler and the panel.
            if (_echelle == null || _panneau == null) return;
            bool portrait = Ecran.Portrait;
            if (portrait == _portrait) return;
            _portrait = portrait;

            Ecran.Adapter(_echelle, portrait);

            // Collé en haut au format téléphone, à droite en paysage.
            RectTransform rt = (RectTransform)_panneau.transform;
            // Landscape values repeat the ones set in Construire. Portrait hangs the panel by its
            // top edge from the centre anchor, 60 units lower, and scales it to 0.95.
            rt.anchorMin = rt.anchorMax = portrait ? new Vector2(0.5f, 0.5f) : new Vector2(1f, 0.5f);
            rt.pivot = portrait ? new Vector2(0.5f, 1f) : new Vector2(1f, 0.5f);
            rt.anchoredPosition = portrait ? new Vector2(0f, -60f) : new Vector2(-40f, 20f);
            rt.localScale = Vector3.one * (portrait ? 0.95f : 1f);
        }

        private void Start()
        {
            if (course == null) course = GetComponent<CourseJeu>();
            InterfaceCourse interf = GetComponent<InterfaceCourse>();
            // Only done when an InterfaceCourse sits on the same object.
            if (interf != null) interf.PasserEnLigne();
            Construire();
        }

        private void Construire()
        {
            GameObject host = new GameObject("Championnat", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            host.transform.SetParent(transform, false);
            Canvas canvas = host.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 12 draws this canvas above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 12;
            CanvasScaler scaler = host.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A 0.5 match blends width and height. AdapterEcran later passes this scaler to
            // Ecran.Adapter on each orientation change.
            scaler.matchWidthOrHeight = 0.5f;
            _echelle = scaler;

            // Both panels are parented under the rect returned by ZoneSure.Poser, not directly
            // under the canvas.
            RectTransform racine = ZoneSure.Poser(host.transform);

            // Le classement, dans la marge de droite.
            _panneau = Boite(racine, "Classement du championnat", Fond).gameObject;
            RectTransform panneau = (RectTransform)_panneau.transform;
            panneau.anchorMin = panneau.anchorMax = new Vector2(1f, 0.5f);
            panneau.pivot = new Vector2(1f, 0.5f);
            panneau.anchoredPosition = new Vector2(-40f, 20f);
            // Children are laid out with Placer from the panel's top-left corner, with y growing
            // downward within this 820×660 box.
            panneau.sizeDelta = new Vector2(820f, 660f);

            _titre = Texte(_panneau.transform, "CHAMPIONNAT", 40, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_titre.rectTransform, new Vector2(32f, 22f), new Vector2(760f, 50f));
            _sousTitre = Texte(_panneau.transform, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            Placer(_sousTitre.rectTransform, new Vector2(34f, 76f), new Vector2(760f, 30f));

            // En-tête du tableau.
            string[] entetes = { "", "JOUEUR", "COURSE", "POINTS", "GAINS" };
            float[] colonnes = { 32f, 96f, 420f, 560f, 660f };
            // Starts at 1 to skip the empty rank heading. Numeric columns (c ≥ 2) are
            // right-aligned in a 130-wide box that starts 40 left of the column, e.g. POINTS at
            // 560 spans 520–650.
            for (int c = 1; c < entetes.Length; c++)
            {
                Text t = Texte(_panneau.transform, entetes[c], 17, FontStyle.Bold, c >= 2 ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, Pale);
                Placer(t.rectTransform, new Vector2(c >= 2 ? colonnes[c] - 40f : colonnes[c], 116f), new Vector2(c >= 2 ? 130f : 300f, 26f));
            }
            for (int i = 0; i < Lignes; i++)
            {
                // Rows are 46 tall with a 50 step. The eighth row starts at 146 + 7 × 50 = 496 and
                // ends at 542, just above the champion line at 552.
                _lignes.Add(NouvelleLigne(new Vector2(20f, 146f + i * 50f)));
            }

            _champion = Texte(_panneau.transform, "", 34, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Placer(_champion.rectTransform, new Vector2(32f, 552f), new Vector2(760f, 44f));
            _pied = Texte(_panneau.transform, "", 22, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            Placer(_pied.rectTransform, new Vector2(32f, 600f), new Vector2(460f, 40f));

            _bouton = Boite(_panneau.transform, "Prêt", Or);
            Placer(_bouton.rectTransform, new Vector2(508f, 586f), new Vector2(280f, 60f));
            _boutonTexte = Texte(_bouton.transform, "JE SUIS PRÊT", 26, FontStyle.Bold, TextAnchor.MiddleCenter, Sombre);
            Etirer(_boutonTexte.rectTransform);

            Button b = _bouton.gameObject.AddComponent<Button>();
            b.targetGraphic = _bouton;
            b.onClick.AddListener(Appuyer);
            // Hidden until Update decides the panel should be visible.
            _panneau.SetActive(false);

            // Affiché quand le serveur de réunion tombe.
            _coupure = Boite(racine, "Connexion coupée", Fond).gameObject;
            RectTransform coupure = (RectTransform)_coupure.transform;
            coupure.anchorMin = coupure.anchorMax = new Vector2(0.5f, 0.5f);
            coupure.pivot = new Vector2(0.5f, 0.5f);
            coupure.sizeDelta = new Vector2(760f, 220f);
            _coupureTexte = Texte(_coupure.transform, "La connexion au serveur de réunion est coupée.", 30, FontStyle.Bold,
                TextAnchor.MiddleCenter, Encre);
            Placer(_coupureTexte.rectTransform, new Vector2(20f, 26f), new Vector2(720f, 70f));
            Image menu = Boite(_coupure.transform, "Menu", Or);
            Placer(menu.rectTransform, new Vector2(240f, 120f), new Vector2(280f, 64f));
            Text texteMenu = Texte(menu.transform, "RETOUR AU MENU", 26, FontStyle.Bold, TextAnchor.MiddleCenter, Sombre);
            Etirer(texteMenu.rectTransform);
            Button retour = menu.gameObject.AddComponent<Button>();
            retour.targetGraphic = menu;
            retour.onClick.AddListener(Quitter);
            _coupure.SetActive(false);
        }

        private void Update()
        {
            AdapterEcran();
            _horloge += Time.unscaledDeltaTime;
            // The remainder is dropped by the reset, so refreshes are at least 100 ms apart.
            if (_horloge < 0.1f) return;
            _horloge = 0f;

            SessionEnLigne s = SessionEnLigne.Instance;
            if (s == null || course == null) return;

            // The disconnect panel mirrors s.Perdue on every tick, independently of the standings.
            _coupure.SetActive(s.Perdue);
            if (s.Perdue && _coupureTexte != null)
            {
                _coupureTexte.text = s.Reprise
                    ? "Connexion perdue. Reprise en cours… (essai " + s.EssaisReprise + ")\nVotre cheval court, la machine le tient en attendant."
                    : "La connexion au serveur de réunion est coupée.";
            }

            InfoSalon salon = s.Salon;
            InfoCourse info = course.InfoEnLigne;
            // Standings show only between races: the state is neither Course nor Salon, the
            // server's race index is past the local one, and the link is up. Example: local Index
            // 0, IndexCourse 1, state EntreCourses → shown.
            bool entre = salon != null && info != null && salon.Etat != EtatReunion.Course
                && salon.Etat != EtatReunion.Salon && salon.IndexCourse > info.Index && !s.Perdue;
            _panneau.SetActive(entre);
            if (!entre) return;

            // Rows are rebuilt only when the salon version changes, but the footer countdown below
            // is refreshed on every tick.
            if (s.VersionSalon != _versionVue)
            {
                _versionVue = s.VersionSalon;
                Remplir(s, salon, info);
            }

            if (salon.Etat == EtatReunion.EntreCourses)
            {
                // CeilToInt turns 2.3 s into 3. The terrain index is clamped to 0..3 before
                // indexing NomsTerrain.
                _pied.text = "« " + salon.NomCourse + " » dans " + Mathf.CeilToInt(salon.Compte)
                             + " s  ·  terrain " + Ferrures.NomsTerrain[Mathf.Clamp(s.TerrainProchain, 0, 3)];
            }
        }

        /// <summary>Le classement arrive du serveur, mis à jour après la course.</summary>
        private void Remplir(SessionEnLigne s, InfoSalon salon, InfoCourse info)
        {
            bool fin = salon.Etat == EtatReunion.Terminee;
            // info.Index + 1 races are counted as done, plural from Index 1. Example: Index 2 of 5
            // gives "APRÈS 3 COURSES SUR 5".
            _titre.text = fin ? "CHAMPIONNAT TERMINÉ"
                              : "CHAMPIONNAT · APRÈS " + (info.Index + 1) + " COURSE" + (info.Index > 0 ? "S" : "") + " SUR " + info.NombreCourses;
            _sousTitre.text = "Réunion " + salon.Code + "  ·  Hippodrome du Grand-Bois  ·  " + info.Nom;

            for (int i = 0; i < _lignes.Count; i++)
            {
                Ligne l = _lignes[i];
                // Slots past the number of engages get null and are hidden.
                Engage e = i < salon.Engages.Count ? salon.Engages[i] : null;
                l.racine.SetActive(e != null);
                if (e == null) continue;

                bool moi = e.Id == s.MonId;
                l.rang.text = (i + 1).ToString();
                // "(parti)" marks a disconnected player. The check mark appears only while the
                // championship is running and the player is ready.
                l.pseudo.text = e.Pseudo + (e.Connecte ? "" : "  (parti)") + (!fin && e.Pret ? "  ✓" : "");
                l.pseudo.color = e.Connecte ? Encre : Pale;
                // Place 0 or below shows a dash. Otherwise the text is "DAI" or an ordinal ("1er",
                // "3e"), followed by the points of that race, e.g. "3e  +6" or "DAI  +0".
                l.course.text = e.DernierePlace <= 0 ? "—" : (e.DernierDisqualifie ? "DAI" : e.DernierePlace + (e.DernierePlace == 1 ? "er" : "e")) + "  +" + e.DerniersPoints;
                l.course.color = e.DerniersPoints > 0 ? Vert : Pale;
                l.points.text = e.Points + " pts";
                l.gains.text = Carriere.Euros(e.Gains);
                // The player's own row is tinted gold at 0.22 alpha. Other rows alternate, with a
                // faint stripe on even indices.
                l.fond.color = moi ? new Color(Or.r, Or.g, Or.b, 0.22f) : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.04f : 0f);
                // Reapplied on every fill because slots are reused and a row can change owner.
                Polices.Appliquer(l.pseudo, l.pseudo.fontSize, moi ? FontStyle.Bold : FontStyle.Normal);
            }

            if (fin)
            {
                // The first engage is taken as champion, relying on the server's ordering.
                Engage gagnant = salon.Engages.Count > 0 ? salon.Engages[0] : null;
                _champion.text = gagnant == null ? "" : (gagnant.Id == s.MonId ? "VOUS ÊTES CHAMPION !" : "CHAMPION : " + gagnant.Pseudo.ToUpperInvariant());
                _pied.text = gagnant == null ? "" : gagnant.Points + " points, " + gagnant.Victoires + " victoire" + (gagnant.Victoires > 1 ? "s" : "");
                _boutonTexte.text = "RETOUR AU MENU";
                _bouton.color = Or;
                // In this state the button leaves, because Appuyer checks for Terminee before
                // toggling.
                _bouton.gameObject.SetActive(true);
                return;
            }
            _champion.text = "";
            Engage monEngage = s.Moi;
            bool pret = monEngage != null && monEngage.Pret;
            // Hidden when the session has no engage for this player.
            _bouton.gameObject.SetActive(monEngage != null);
            _boutonTexte.text = pret ? "PRÊT ✓" : "JE SUIS PRÊT";
            _bouton.color = pret ? Vert : Or;
        }

        private void Appuyer()
        {
            SessionEnLigne s = SessionEnLigne.Instance;
            if (s == null || s.Salon == null) return;
            if (s.Salon.Etat == EtatReunion.Terminee)
            {
                Quitter();
                return;
            }
            Engage moi = s.Moi;
            // Sends true when there is no engage or it is not ready, and false when it is ready.
            // The label only changes at the next Remplir, after the session's version moves.
            s.Pret(moi == null || !moi.Pret);
        }

        private void Quitter()
        {
            // The session is closed before returning to the menu.
            SessionEnLigne.Fermer();
            SuiviCarriere.RetourMenu();
        }

        private Ligne NouvelleLigne(Vector2 position)
        {
            Ligne l = new Ligne();
            // Starts fully transparent. Remplir sets the stripe or highlight colour.
            l.fond = Boite(_panneau.transform, "Ligne", new Color(1f, 1f, 1f, 0f));
            Placer(l.fond.rectTransform, position, new Vector2(780f, 46f));
            // The root is the background itself, so SetActive on it hides the whole row with its
            // labels.
            l.racine = l.fond.gameObject;
            l.rang = Texte(l.fond.transform, "", 26, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Placer(l.rang.rectTransform, new Vector2(14f, 0f), new Vector2(50f, 46f));
            l.pseudo = Texte(l.fond.transform, "", 26, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            Placer(l.pseudo.rectTransform, new Vector2(76f, 0f), new Vector2(300f, 46f));
            l.course = Texte(l.fond.transform, "", 22, FontStyle.Bold, TextAnchor.MiddleRight, Vert);
            Placer(l.course.rectTransform, new Vector2(360f, 0f), new Vector2(130f, 46f));
            l.points = Texte(l.fond.transform, "", 26, FontStyle.Bold, TextAnchor.MiddleRight, Encre);
            Placer(l.points.rectTransform, new Vector2(500f, 0f), new Vector2(130f, 46f));
            l.gains = Texte(l.fond.transform, "", 22, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
            Placer(l.gains.rectTransform, new Vector2(620f, 0f), new Vector2(150f, 46f));
            return l;
        }

        /// <summary>
        /// Holds one row's widgets, built by NouvelleLigne and filled by Remplir.
        /// </summary>
        private sealed class Ligne
        {
            public GameObject racine;
            public Image fond;
            public Text rang, pseudo, course, points, gains;
        }

        private static Image Boite(Transform parent, string nom, Color couleur)
        {
            GameObject go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = couleur;
            image.sprite = FormesInterface.Arrondi;
            image.type = Image.Type.Sliced;
            // Les panneaux sombres prennent l'habillage du jeu.
            if (couleur == Fond)
            {
                image.color = StyleJeu.Nuit;
                StyleJeu.Habiller(image, principal: false, panneau: true);
            }
            return image;
        }

        private static Text Texte(Transform parent, string contenu, int taille, FontStyle style, TextAnchor alignement, Color couleur)
        {
            GameObject go = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text texte = go.GetComponent<Text>();
            texte.text = contenu;
            texte.fontSize = taille;
            Polices.Appliquer(texte, taille, style);
            texte.alignment = alignement;
            texte.color = couleur;
            // Overflow on both axes stops text from being wrapped or clipped by its box.
            texte.horizontalOverflow = HorizontalWrapMode.Overflow;
            texte.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels ignore raycasts, so clicks reach the button image beneath them.
            texte.raycastTarget = false;
            return texte;
        }
        /// <summary>
        /// Converts a top-left position with y pointing down into an anchored position, e.g. (32,
        /// 22) becomes anchoredPosition (32, −22).
        /// </summary>
        private static void Placer(RectTransform rt, Vector2 coinHautGauche, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(coinHautGauche.x, -coinHautGauche.y);
            rt.sizeDelta = taille;
        }
        /// <summary>
        /// Makes the rect fill its parent exactly, as used for button labels.
        /// </summary>
        private static void Etirer(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
