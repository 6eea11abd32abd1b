/*
 * Formats race times and builds and fills the race HUD widgets for the rest of this partial class.
 * Times come out either as an elapsed chrono or as a reduction, meaning seconds per kilometre.
 * Panneau builds on Boite, which gives any box coloured Fond the theme's night skin. Tronquer,
 * Placer and Etirer size and position the widgets. RemplirArrivee indexes the three podium arrays
 * and the _resultats rows directly, so those must already hold their widgets before it runs.
 */
using System;
using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        private string _commentaireAvant = "";
        private readonly List<Image> _pointsPlan = new List<Image>();
        private readonly List<Image> _pointsCoureurs = new List<Image>();
        private readonly List<RectTransform> _radarAttelages = new List<RectTransform>();
        private readonly List<Image> _radarHalos = new List<Image>();
        private bool _cordeAGauche = true;
        private readonly List<CanvasGroup> _radarGroupes = new List<CanvasGroup>();
        private readonly List<Image> _radarTrainees = new List<Image>();
        private float _cameraChangee = -99f;
        private int _vueAffichee = -1;
        private readonly GameObject[] _moderationLignes = new GameObject[4];
        private readonly Text[] _moderationNoms = new Text[4];
        private readonly string[] _moderationPseudos = new string[4];
        private string _moderationAvis = "";
        private float _moderationAvisA = -99f;
        private int _chatVersionVue = -1;
        private readonly List<GameObject> _emojiVerrous = new List<GameObject>();
        private int _emojiVersionVue = -1;
        private float _dernierEmoji = -9f;
        private readonly List<Reaction> _reactions = new List<Reaction>();
        private readonly Dictionary<RectTransform, Vector3[]> _placesPaysage = new Dictionary<RectTransform, Vector3[]>();
        private float _piecesVuesA = -99f;
        /// <summary>
        /// Besides tinting, Fond acts as a marker: Boite compares a requested colour to it to
        /// decide whether to apply the panel theme.
        /// </summary>
        private static readonly Color Fond = new Color(0.04f, 0.06f, 0.08f, 0.74f);
        private static readonly Color FondClair = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color Encre = new Color(0.96f, 0.95f, 0.91f);
        private static readonly Color Pale = new Color(0.96f, 0.95f, 0.91f, 0.55f);
        private static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        private static readonly Color Rouge = new Color(0.9f, 0.33f, 0.29f);
        private static readonly Color Vert = new Color(0.34f, 0.76f, 0.48f);
        private static readonly Color Orange = new Color(0.96f, 0.56f, 0.2f);
        private static readonly Color RougeVif = new Color(0.94f, 0.17f, 0.14f);
        /// <summary>
        /// Five pace labels, ordered from most held back to flat out.
        /// </summary>
        private static readonly string[] NomsAllures = { "RETENU +", "RETENU", "TRAIN", "SOUTENU", "À FOND" };
        private static readonly string[] MessagesRapides = { "Bravo !", "Bien joué !", "Allez !", "Quelle course !", "Revanche ?" };
        /// <summary>
        /// Sorts runners by ascending Place.
        /// </summary>
        private static readonly Comparison<Coureur> ParPlace = (a, b) => a.Place.CompareTo(b.Place);
        /// <summary>
        /// Labels for 0 % to 100 %, built once so a display can index them instead of
        /// concatenating.
        /// </summary>
        private static readonly string[] Pourcents = Textes(101, i => i + " %");
        /// <summary>
        /// Ordinals for 0 to 40: 1 gives "1er" and every other number gets "e".
        /// </summary>
        private static readonly string[] Places = Textes(41, i => i + (i == 1 ? "er" : "e"));
        /// <summary>
        /// A disqualified runner shows nothing. A finisher shows final time over distance in km.
        /// Otherwise, before 150 m or 5 s nothing is shown; after that, the live pace is elapsed
        /// time over metres run: 90 s at X = 1200 gives 75 s/km, shown as 1'15"0.
        /// </summary>
        private static string ReductionDuMoment(Coureur r, Course c)
        {
            if (r.Disqualifie) return "";
            if (r.Fini >= 0 && r.Fini < 1e8) return Reduction(r.Fini / (c.Distance / 1000.0));
            if (r.X < 150 || c.Temps < 5) return "";
            return Reduction(c.Temps / (r.X / 1000.0));
        }

        /// <summary>
        /// One floating reaction: its transform, the group used to fade it, and t0, its start time.
        /// </summary>
        private sealed class Reaction { public RectTransform rt; public CanvasGroup groupe; public float t0; }

        /// <summary>
        /// Negative input is clamped to zero. Tenths are truncated, not rounded, so 83.47 s gives
        /// 1'23"4.
        /// </summary>
        private static string Chrono(double s)
        {
            if (s < 0) s = 0;
            int min = (int)(s / 60);
            double reste = s - min * 60;
            int sec = (int)reste;
            int dixiemes = (int)((reste - sec) * 10);
            return min + "'" + sec.ToString("00") + "\"" + dixiemes;
        }

        // La durée en secondes et dixièmes : 26"8.
        private static string Secondes(double s)
        {
            // There is no minute split and tenths are truncated, so 75.36 s gives 75"3.
            int sec = (int)s;
            int dixiemes = (int)((s - sec) * 10);
            return sec + "\"" + dixiemes;
        }

        // La réduction : le temps mis pour parcourir un kilomètre.
        private static string Reduction(double secondesParKm)
        {
            int min = (int)(secondesParKm / 60);
            // Rounded to the tenth first, so the carry goes into the seconds and the minutes:
            // 75.96 s gives 1'16"0, 119.96 s gives 2'00"0.
            double reste = Math.Round(secondesParKm - min * 60, 1);
            if (reste >= 60) { min++; reste -= 60; }
            int sec = (int)reste;
            int dixiemes = (int)Math.Round((reste - sec) * 10) % 10;
            return min + "'" + sec.ToString("00") + "\"" + dixiemes;
        }

        /// <summary>
        /// The first three entries of ordre fill the podium and entries from index 3 on fill the
        /// result rows. A Fini of 1e8 or more counts as no finishing time and shows no reduction.
        /// </summary>
        private void RemplirArrivee(List<Coureur> ordre, Course c)
        {
            for (int p = 0; p < 3; p++)
            {
                // With fewer than three runners, the missing podium slots show a dash and hide
                // their casaque.
                var r = p < ordre.Count ? ordre[p] : null;
                // Un cheval disqualifié a beau être devant la ligne, il n'a pas de
                // place, il ne monte pas sur le podium : sa casaque serait un mensonge.
                bool affiche = r != null && !r.Disqualifie;
                _podiumCasaques[p].gameObject.SetActive(affiche);
                _podiumNoms[p].text = affiche ? r.Numero + "  " + r.Nom : "—";
                _podiumTemps[p].text = affiche && r.Fini >= 0 && r.Fini < 1e8
                    ? Reduction(r.Fini / (c.Distance / 1000.0))
                    : "";
                if (affiche) _podiumCasaques[p].color = CourseJeu.CouleurCasaque(r);
            }
            // Photo-finish : les deux premiers ont franchi la ligne à moins d'un quart de seconde.
            bool photoFinish = ordre.Count > 1 && !ordre[0].Disqualifie && !ordre[1].Disqualifie
                && ordre[0].Fini >= 0 && ordre[1].Fini >= 0 && ordre[1].Fini < 1e8
                && ordre[1].Fini - ordre[0].Fini < 0.25;
            _photoFinish.text = photoFinish ? "PHOTO-FINISH" : "";
            for (int i = 0; i < _resultats.Count; i++)
            {
                var ligne = _resultats[i];
                // Result row i shows runner i + 3. Rows past the end of ordre are hidden.
                var r = i + 3 < ordre.Count ? ordre[i + 3] : null;
                ligne.racine.SetActive(r != null);
                if (r == null) continue;
                // A disqualified runner gets a dash instead of a place and "DAI" in the gap
                // column. The reduction column is always cleared here.
                ligne.place.text = r.Disqualifie ? "—" : r.Place + ".";
                Tronquer(ligne.nom, r.Numero + "  " + r.Nom + (string.IsNullOrEmpty(r.Driver) ? "" : "  ·  " + r.Driver));
                ligne.casaque.color = CourseJeu.CouleurCasaque(r);
                ligne.ecart.text = r.Disqualifie ? "DAI"
                    : r.Fini >= 0 && r.Fini < 1e8 ? Reduction(r.Fini / (c.Distance / 1000.0)) : "—";
                ligne.reduction.text = "";
                bool soi = r.PiloteParLeJoueur;
                // The player's row is tinted gold at 0.25 alpha. Other rows alternate 0.04 white
                // and transparent.
                ligne.fond.color = soi ? new Color(Or.r, Or.g, Or.b, 0.25f) : new Color(1, 1, 1, i % 2 == 0 ? 0.04f : 0);
                // The style is reset on every fill, so a reused row that once showed the player in
                // bold returns to normal.
                Polices.Appliquer(ligne.nom, ligne.nom.fontSize, soi ? FontStyle.Bold : FontStyle.Normal);
            }
        }

        /// <summary>
        /// The height is kept. With preferredWidth 120, marge 24 and mini 160, the width becomes
        /// 160.
        /// </summary>
        private static void AjusterLargeur(RectTransform cadre, Text texte, float marge, float mini)
        {
            if (cadre == null || texte == null) return;
            // Le cadre prend la largeur du texte, avec une marge de part et d'autre.
            cadre.sizeDelta = new Vector2(Mathf.Max(mini, texte.preferredWidth + marge), cadre.sizeDelta.y);
        }

        private float BasColonne { get { return 760f; } }

        /// <summary>
        /// The pivot sits at the ancreMin corner, so position is an offset from that corner.
        /// </summary>
        private RectTransform Panneau(Transform parent, string nom, Vector2 ancreMin, Vector2 ancreMax,
            Vector2 position, Vector2 taille)
        {
            var img = Boite(parent, nom, Fond);
            // Panels are matched by exact name. Renaming one of these drops its own Canvas and
            // raycaster.
            if (nom == "Tableau de bord" || nom == "Classement" || nom == "Plan de la piste"
                || nom == "Radar" || nom == "Chrono" || nom == "Place")
            {
                // In Unity, a nested Canvas rebuilds its geometry separately from the parent
                // canvas, so changes inside this panel don't force the whole HUD to rebuild.
                img.gameObject.AddComponent<Canvas>();
                img.gameObject.AddComponent<GraphicRaycaster>();
            }
            var rt = img.rectTransform;
            rt.anchorMin = ancreMin; rt.anchorMax = ancreMax;
            rt.pivot = new Vector2(ancreMin.x, ancreMin.y);
            rt.anchoredPosition = position; rt.sizeDelta = taille;
            return rt;
        }

        private Image Boite(Transform parent, string nom, Color couleur)
        {
            // Chaque boîte est nommée : au débogage, le HUD se lit à l'arbre.
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            // A sliced sprite keeps the rounded corners undistorted at any box size.
            img.color = couleur; img.sprite = FormesInterface.Arrondi; img.type = Image.Type.Sliced;
            // Les panneaux (le fond de teinte sombre) prennent l'habillage du thème.
            if (couleur == Fond) { img.color = StyleJeu.Nuit; StyleJeu.Habiller(img, false, true); }
            return img;
        }

        private static void Tronquer(Text champ, string contenu)
        {
            if (champ == null) return;
            champ.text = contenu ?? "";
            // Un texte plus large que sa case est coupé et finit par des points de suspension.
            float largeur = champ.rectTransform.rect.width;
            // A rect 1 px wide or less is treated as unsized and keeps the full text. A null
            // contenu has already become "" with zero width, so it returns here before Length is
            // read.
            if (largeur <= 1f || champ.preferredWidth <= largeur) return;
            // The text is shortened one character at a time from the end, with trailing spaces
            // trimmed before the ellipsis. It stops at two characters; if even that is too wide,
            // the last attempt is left in place.
            for (int n = contenu.Length - 1; n > 1; n--)
            {
                champ.text = contenu.Substring(0, n).TrimEnd() + "…";
                if (champ.preferredWidth <= largeur) return;
            }
        }

        private Text Texte(Transform parent, string contenu, int taille, FontStyle style,
            TextAnchor alignement, Color couleur)
        {
            // Chaque texte du HUD passe par ce point.
            var go = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.text = contenu; t.fontSize = taille;
            Polices.Appliquer(t, taille, style);
            t.alignment = alignement; t.color = couleur;
            // Overflow on both axes means the text never wraps or clips; Tronquer is what keeps it
            // inside its box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Texts don't catch pointer events, so they never block clicks meant for the widgets
            // beneath them.
            t.raycastTarget = false;
            return t;
        }

        private static void Placer(RectTransform rt, Vector2 ancreMin, Vector2 ancreMax,
            Vector2 position, Vector2 taille)
        {
            rt.anchorMin = ancreMin; rt.anchorMax = ancreMax;
            // On an axis where the two anchors coincide, the pivot sits on that anchor, so
            // position is measured from it. On a stretched axis the pivot is centred: anchors
            // (1,0)-(1,1) give pivot (1, 0.5).
            rt.pivot = new Vector2(ancreMin.x == ancreMax.x ? ancreMin.x : 0.5f,
                                   ancreMin.y == ancreMax.y ? ancreMin.y : 0.5f);
            rt.anchoredPosition = position; rt.sizeDelta = taille;
        }

        private static void Etirer(RectTransform rt)
        {
            // Zero offsets on a full-range anchor make the rect fill its parent exactly.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }
        private float _souffleAvant = -1;
        /// <summary>
        /// Five notches, one per pace label in NomsAllures.
        /// </summary>
        private readonly Image[] _crans = new Image[5];

        private readonly Image[] _podiumCasaques = new Image[3];
        private readonly Text[] _podiumNoms = new Text[3];
        private readonly Text[] _podiumTemps = new Text[3];

        /// <summary>
        /// One row of widgets, used both for the live standings and for the arrival results.
        /// </summary>
        private sealed class LigneClassement
        {
            public GameObject racine;
            public Image fond, casaque;
            public Text place, nom, ecart, reduction;
        }

        private sealed class LigneProgramme
        {
            public GameObject racine;
            public Image fond, casaque;
            public Text numero, cheval, driver, ferrure, cote;
            /// <summary>
            /// Four quality cells per row, in step with the four widths in _qualitesColonnes.
            /// </summary>
            public readonly Text[] qualites = new Text[4];
        }

        private readonly List<LigneClassement> _classement = new List<LigneClassement>();
        private readonly List<LigneClassement> _resultats = new List<LigneClassement>();
        private readonly List<double> _passages = new List<double>();
        private readonly List<Coureur> _ordre = new List<Coureur>();
        private float _annonceDepuis = 99f;
        private string _annonceAvant = "";
        private float _hautRadar = 368;
        private readonly List<LigneProgramme> _programmeLignes = new List<LigneProgramme>();
        private float[] _qualitesColonnes = new float[4];
        private float _menuDemandeA = -99;
    }
}
