/*
 * Draws the race HUD with immediate-mode GUI on every OnGUI from the CourseJeu reference, reading
 * the player, the race, its phase and its announcement. Every rectangle and font size is scaled by
 * k = screen height / 1080. Styles are rebuilt only when that height changes. Each block first
 * draws a translucent panel and then labels or bars over it. The blocks are: place and progress at
 * top left, gait, stamina and trot fault risk at bottom left, the line-up check during setup, a
 * fading announcement, the finishing order on arrival, and finally the help.
 */
using UnityEngine;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>L'affichage de la course.
    ///
    /// Ce qu'il montre :
    ///   · la place au classement et le nombre de coureurs, en grand ;
    ///   · l'allure courue, et un mot sur la situation (enfermé, à l'abri, nez au vent) ;
    ///   · le souffle et, au trot, le risque de faute d'allure ;
    ///   · la mise en ligne du départ, les annonces, et le classement à l'arrivée.
    ///
    /// Tout est en overlay, avec des tailles de police proportionnelles à la hauteur d'écran
    /// (référence 1080 pixels).</summary>
    public sealed class HudCourse : MonoBehaviour
    {
        /// <summary>
        /// Starting at -1 forces the first Styles call to build every style.
        /// </summary>
        int _hauteurStyles = -1;

        /// <summary>
        /// While this field, its race or its player is null, OnGUI draws nothing.
        /// </summary>
        public CourseJeu course;
        static readonly Color Encre = new Color(0.96f, 0.95f, 0.9f);
        static readonly Color Fond  = new Color(0.04f, 0.05f, 0.07f, 0.66f);
        static readonly Color Or    = new Color(0.98f, 0.76f, 0.24f);
        static readonly Color Rouge = new Color(0.92f, 0.34f, 0.28f);
        static readonly Color Vert  = new Color(0.46f, 0.84f, 0.46f);

        /// <summary>
        /// Built in Styles from GUI.skin, which can only be read inside OnGUI, so they are not made
        /// in Awake.
        /// </summary>
        GUIStyle _grand, _moyen, _texte, _petit, _centreGrand, _centre, _centrePetit;

        void OnGUI()
        {
            if (course == null || course.LaCourse == null || course.Joueur == null) return;
            Styles();
            // On a 720-pixel screen k is about 0.667, so the 360-wide panel becomes 240.
            float k = Screen.height / 1080f;        // échelle d'affichage de référence : 1080p
            Coureur moi = course.Joueur;
            Course c = course.LaCourse;

            Panneau(new Rect(24 * k, 24 * k, 360 * k, 140 * k));
            // The place reads "—" during setup and "DAI" when disqualified. Otherwise it is the
            // place with "er" for 1 or "e" for any other place, for example "3e".
            string place = course.Phase == PhaseCourse.MiseEnPlace ? "—"
                         : moi.Disqualifie ? "DAI" : moi.Place + (moi.Place == 1 ? "er" : "e");
            GUI.Label(new Rect(46 * k, 28 * k, 330 * k, 76 * k), place + "  /  " + c.Coureurs.Count, _grand);
            // L'état de la course : « à parcourir » ou « arrivé ».
            string progres = course.Phase == PhaseCourse.MiseEnPlace ? "Mise en place"
                           : moi.Fini >= 0 ? "Arrivé"
                           : ((int)System.Math.Max(0, c.Distance - moi.X)) + " m à parcourir";
            // progres says "Mise en place" during setup and "Arrivé" once Fini is 0 or more.
            // Otherwise it gives the metres left, floored at 0 and truncated: Distance 2100 and X
            // 1850.6 give "249 m à parcourir".
            GUI.Label(new Rect(46 * k, 104 * k, 330 * k, 40 * k), progres, _texte);

            // ---------------------------------------------------- Allure et état

            float xb = 24 * k, yb = Screen.height - 232 * k, lb = 480 * k, hb = 208 * k;
            // The panel sits 232·k above the bottom and is 208·k tall, which leaves the same 24·k
            // margin as the top panel.
            Panneau(new Rect(xb, yb, lb, hb));

            // The name comes from AllureEffective and is replaced by "ATTAQUE" while the mode is
            // Attaque.
            Allures.Allure a = Allures.Table[moi.AllureEffective];
            string etat = moi.ModeCourse == Mode.Attaque ? "ATTAQUE" : a.Court;
            GUI.Label(new Rect(xb + 22 * k, yb + 8 * k, 440 * k, 54 * k), etat, _moyen);

            // Un seul mot pour la situation du cheval dans le peloton.
            string mot = moi.Enferme ? "Enfermé"
                       : moi.Abrite   ? (moi.Recupere ? "À l'abri · récupère" : "À l'abri")
                       : moi.NezAuVent ? "Nez au vent" : "";
            // Only one word is shown, in the order Enferme, then Abrite, then NezAuVent, or
            // nothing at all.
            GUI.Label(new Rect(xb + 250 * k, yb + 20 * k, 210 * k, 40 * k), mot, _petit);

            GUI.Label(new Rect(xb + 22 * k, yb + 64 * k, 440 * k, 30 * k), "Souffle", _petit);
            // The bar fills by the Stamina/StaminaMax ratio, but it turns red when Stamina drops
            // below 25 in absolute units, whatever the maximum is.
            Barre(new Rect(xb + 22 * k, yb + 94 * k, 436 * k, 20 * k),
                  (float)(moi.Stamina / moi.StaminaMax), moi.Stamina < 25 ? Rouge : Or);

            // Au trot seulement, le risque de faute d'allure, du vert au rouge.
            if (c.Disc == Discipline.Trot)
            {
                var ligneFaute = moi.Faute > 0 ? "AU GALOP — reprenez-le" : "Risque de faute d'allure";
                GUI.Label(new Rect(xb + 22 * k, yb + 124 * k, 440 * k, 30 * k), ligneFaute, _petit);
                float risque = (float)moi.RisqueFaute;
                // Barre clamps the fill width to 0–1, and Color.Lerp also clamps its factor, so an
                // out-of-range risk shows as empty or full.
                Barre(new Rect(xb + 22 * k, yb + 154 * k, 436 * k, 20 * k), risque, Color.Lerp(Vert, Rouge, risque));
            }

            // ------------------------------------- Mise en ligne et finale

            if (course.Phase == PhaseCourse.MiseEnPlace && course.LeDepart != null)
                MiseEnLigne(k, moi);

            if (!string.IsNullOrEmpty(course.Annonce) && course.AnnonceDepuis < 4f)
            {
                // The announcement stays fully opaque until 3 s, then fades over the last second;
                // at 3.5 s the opacity is 0.5.
                float opac = Mathf.Clamp01(4f - course.AnnonceDepuis);
                Rect r = new Rect(Screen.width * 0.5f - 560 * k, Screen.height * 0.24f, 1120 * k, 64 * k);
                // Panneau multiplies its own alpha by GUI.color's, so the panel fades along with
                // the text.
                GUI.color = new Color(1, 1, 1, opac);
                Panneau(r);
                GUI.Label(r, course.Annonce, _centre);
                GUI.color = Color.white;
            }

            if (course.Phase == PhaseCourse.Arrivee) Classement(k, c);
            Aide(k);
        }

        void MiseEnLigne(float k, Coureur j)
        {
            Depart d = course.LeDepart;
            // The countdown is -CarX divided by V, with V floored at 1 to avoid dividing by zero
            // and the result floored at 0. CarX -30 and V 12 give "2.5 s".
            double t = System.Math.Max(0, -d.CarX / System.Math.Max(1, d.V));
            // A positive gap means the player is still behind the line.
            double ecart = d.LigneANePasFranchir - j.X;
            string verdict; Color ton;
            // Below 0.7 m the verdict is red, below 4 m it is green, and beyond that it is gold. A
            // 2.3 m gap reads "BIEN PLACÉ", and Volte chooses the wording.
            if (ecart < 0.7) { verdict = d.Volte ? "SUR L'ÉLASTIQUE" : "TROP PRÈS DE L'AILE"; ton = Rouge; }
            else if (ecart < 4) { verdict = "BIEN PLACÉ"; ton = Vert; }
            else { verdict = "TROP LOIN"; ton = Or; }

            Rect r = new Rect(Screen.width * 0.5f - 340 * k, 24 * k, 680 * k, 140 * k);
            Panneau(r);
            GUI.Label(new Rect(r.x, r.y + 10 * k, r.width, 40 * k),
                      (d.Volte ? "MISE EN LIGNE" : "MISE EN PLACE") + " · DÉPART DANS " + t.ToString("0.0") + " s",
                      _centre);
            // The colour is written into the shared style and stays there until the next call.
            _centreGrand.normal.textColor = ton;
            GUI.Label(new Rect(r.x, r.y + 48 * k, r.width, 54 * k), verdict, _centreGrand);
            string distance = ecart > 0 ? ecart.ToString("0.0") + (d.Volte ? " m derrière l'élastique" : " m derrière l'aile")
                                        : d.Volte ? "élastique franchi" : "aile coiffée";
            GUI.Label(new Rect(r.x, r.y + 100 * k, r.width, 32 * k), distance, _centrePetit);
        }

        void Classement(float k, Course c)
        {
            // A copy is sorted so that the race's own list keeps its order.
            var liste = new System.Collections.Generic.List<Coureur>(c.Coureurs);
            liste.Sort((x, y) => x.Place.CompareTo(y.Place));
            int n = Mathf.Min(6, liste.Count);
            // The panel's height grows by 46 per row plus 70 for the title, for at most six rows.
            Rect r = new Rect(Screen.width * 0.5f - 380 * k, Screen.height * 0.34f, 760 * k, (70 + n * 46) * k);
            Panneau(r);
            GUI.Label(new Rect(r.x, r.y + 12 * k, r.width, 44 * k), "ARRIVÉE", _centre);
            for (int i = 0; i < n; i++)
            {
                Coureur j = liste[i];
                // The time shows "DAI" when disqualified. When Fini is from 0 up to 1e8 it shows
                // seconds per kilometre, Fini / (Distance / 1000). Otherwise it shows "—".
                string temps = j.Disqualifie ? "DAI"
                             : j.Fini >= 0 && j.Fini < 1e8 ? Reduction(j.Fini / (c.Distance / 1000.0)) : "—";
                // The player's own row uses the larger bold style.
                GUIStyle s = j.PiloteParLeJoueur ? _moyen : _texte;
                float y = r.y + (62 + i * 46) * k;
                GUI.Label(new Rect(r.x + 40 * k, y, 90 * k, 44 * k), j.Place + ".", s);
                GUI.Label(new Rect(r.x + 110 * k, y, 440 * k, 44 * k), j.Numero + "  " + j.Nom, s);
                GUI.Label(new Rect(r.x + 560 * k, y, 180 * k, 44 * k), temps, s);
            }
        }

        /// <summary>L'aide : sans écran tactile, la ligne des touches du clavier ; avec un écran
        /// tactile, les zones à toucher et leurs légendes.</summary>
        void Aide(float k)
        {
            // Touchscreen.current is null when the Input System sees no touch screen, and only the
            // keyboard legend is drawn then.
            if (UnityEngine.InputSystem.Touchscreen.current == null)
            {
                Rect r = new Rect(Screen.width - 824 * k, Screen.height - 60 * k, 800 * k, 40 * k);
                Panneau(r);
                GUI.Label(r, "↑ ↓ allure   ← → ligne   Espace attaque   Maj retenir   C caméra   R recommencer", _centrePetit);
                return;
            }
            // Left and right share the bottom-left 45 % of the height. Retain and attack take the
            // bottom-right corner, and the two gait zones sit in a 25 % band above them.
            ZoneEcran(0f, 0f, 0.18f, 0.45f, "◀");
            ZoneEcran(0.18f, 0f, 0.18f, 0.45f, "▶");
            ZoneEcran(0.64f, 0f, 0.18f, 0.45f, "RETENIR");
            ZoneEcran(0.82f, 0f, 0.18f, 0.45f, "ATTAQUE");
            ZoneEcran(0.64f, 0.45f, 0.18f, 0.25f, "ALLURE −");
            ZoneEcran(0.82f, 0.45f, 0.18f, 0.25f, "ALLURE +");
        }

        // x et l en fraction de la largeur, comptés depuis la gauche ; yBas et h en fraction de la
        // hauteur, comptés depuis le bas.
        void ZoneEcran(float x, float yBas, float l, float h, string texte)
        {
            // The bottom-origin fractions are turned into GUI's top-origin coordinates, with a
            // fixed 6-pixel inset not scaled by k. For x = 0.82 on 1920 wide, the left edge is
            // 1580.4.
            Rect r = new Rect(x * Screen.width + 6, (1f - yBas - h) * Screen.height + 6,
                              l * Screen.width - 12, h * Screen.height - 12);
            GUI.color = new Color(1, 1, 1, 0.35f);
            Panneau(r);
            GUI.color = Color.white;
            GUI.Label(r, texte, _centrePetit);
        }

        void Styles()
        {
            // Recalculés quand la hauteur d'écran change.
            if (_hauteurStyles == Screen.height && _grand != null) return;
            _hauteurStyles = Screen.height;
            float k = Screen.height / 1080f;
            _grand = Style(56, FontStyle.Bold, TextAnchor.MiddleLeft, k);
            _moyen = Style(38, FontStyle.Bold, TextAnchor.MiddleLeft, k);
            _texte = Style(28, FontStyle.Normal, TextAnchor.MiddleLeft, k);
            _petit = Style(22, FontStyle.Normal, TextAnchor.MiddleLeft, k);
            _centreGrand = Style(44, FontStyle.Bold, TextAnchor.MiddleCenter, k);
            _centre = Style(28, FontStyle.Bold, TextAnchor.MiddleCenter, k);
            _centrePetit = Style(22, FontStyle.Normal, TextAnchor.MiddleCenter, k);
        }

        static GUIStyle Style(int taille, FontStyle graisse, TextAnchor ancre, float k)
        {
            // The style copies the label skin, with a font never below 10. A size of 22 at 360p
            // gives 7, which becomes 10.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(10, Mathf.RoundToInt(taille * k)), fontStyle = graisse, alignment = ancre,
                wordWrap = false, normal = { textColor = Encre }
            };
        }

        static void Panneau(Rect r)
        {
            Color avant = GUI.color;
            // Fond's alpha is multiplied by the current GUI alpha, so panels follow any fade
            // already applied.
            GUI.color = new Color(Fond.r, Fond.g, Fond.b, Fond.a * avant.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = avant;
        }

        static void Barre(Rect r, float valeur, Color couleur)
        {
            Color avant = GUI.color;
            // A 14 % white track is drawn under the coloured fill.
            GUI.color = new Color(1, 1, 1, 0.14f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = couleur;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(valeur), r.height), Texture2D.whiteTexture);
            GUI.color = avant;
        }

        static string Reduction(double secondesParKm)
        {
            int mn = (int)(secondesParKm / 60);
            double s = secondesParKm - mn * 60;
            // Both ',' and '.' are replaced because ToString uses the current culture's decimal
            // separator. 75.3 s/km gives 1'15"3.
            return mn + "'" + s.ToString("00.0").Replace(',', '"').Replace('.', '"');
        }
    }
}
