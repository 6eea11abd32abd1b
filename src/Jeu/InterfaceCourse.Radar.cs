/*
 * Builds and updates the race HUD's top-down radar, its emoji palette and reaction bubbles, and
 * the drawn-horse/ground panel. PreparerRadar draws the static track once per race and player. It
 * also creates one marker per runner, and the four lists that share that runner's index hold the
 * marker's parts. RafraichirRadar is called each frame: it rebuilds the radar when the race or
 * player changes, then moves markers relative to the player, lights halos and trails, and raises
 * the outside alert. The emoji and horse panels follow the same pattern: a Construire method
 * builds the widgets once, and a Rafraichir method updates them from the online session.
 */
using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        /// <summary>
        /// Tears down any previous track and rebuilds it for this race and player. Markers are
        /// added in c.Coureurs order, and RafraichirRadar relies on index i meaning the same runner
        /// in _radarAttelages, _radarGroupes, _radarHalos and _radarTrainees, so all four lists are
        /// cleared together here.
        /// </summary>
        void PreparerRadar(Course c, Coureur joueur)
        {
            _courseRadar = c; _joueurRadar = joueur;
            // Destroying the old track also removes the old markers, because they are parented to
            // it.
            if (_radarPiste != null) Destroy(_radarPiste.gameObject);
            _radarAttelages.Clear(); _radarHalos.Clear(); _radarGroupes.Clear(); _radarTrainees.Clear();
            // Which side the rope is on decides whether PositionRadar mirrors x, so it must be set
            // before any PositionRadar call below.
            _cordeAGauche = course.LaPiste == null || course.LaPiste.CordeAGauche;
            _radarPiste = new GameObject("Piste du radar", typeof(RectTransform)).GetComponent<RectTransform>();
            _radarPiste.SetParent(_radar, false);
            Etirer(_radarPiste);
            // Placing the track first among the radar's children draws it behind everything else
            // already on the radar.
            _radarPiste.SetAsFirstSibling();
            const float Puits = 234f;
            var cendree = Boite(_radarPiste, "Cendrée", new Color(0, 0, 0, 0.3f));
            cendree.type = Image.Type.Simple; cendree.sprite = null;
            // The dark cinder band spans the inner width with a height of 234, the same height
            // Trait gives the vertical lines, so lanes and band line up.
            Placer(cendree.rectTransform, Vector2.zero, Vector2.zero, new Vector2(RadarMarge, RadarBas), new Vector2(RadarLargeur - 2 * RadarMarge, Puits));
            // Repères de dix mètres
            for (int repere = -30; repere <= 20; repere += 10)
            {
                // Offset 0 is skipped here because the finish line is drawn separately, thicker
                // and in gold.
                if (repere == 0) continue;
                var rtY = PositionRadar(repere, 0).y;
                // Only multiples of 20 get the brighter line and a label, so within -30..20 just
                // -20 and +20 are labelled. For example, -30 and +10 get the faint 0.06 alpha
                // line.
                TraitHorizontal(_radarPiste, rtY, 1f, new Color(1, 1, 1, repere % 20 == 0 ? 0.13f : 0.06f));
                if (repere % 20 == 0)
                    // Étiquette du côté opposé à la corde
                    Placer(Texte(_radarPiste, (repere > 0 ? "+" : "-") + System.Math.Abs(repere) + " m", 12, FontStyle.Normal,
                        _cordeAGauche ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.45f)).rectTransform,
                        Vector2.zero, Vector2.zero, new Vector2(_cordeAGauche ? 264f : 16f, rtY - 9f), new Vector2(50f, 18f));
            }
            // Ligne d'arrivée
            TraitHorizontal(_radarPiste, PositionRadar(0, 0).y, 2f, new Color(Or.r, Or.g, Or.b, 0.5f));
            // Corde
            Trait(_radarPiste, PositionRadar(0, -0.5f).x, 4f, new Color(1, 1, 1, 0.85f));
            // Couloirs, puis le bord extérieur (la latérale plafonne à 4,5)
            for (int i = 1; i < RadarLignes; i++) Trait(_radarPiste, PositionRadar(0, i - 0.5f).x, 1f, new Color(1, 1, 1, 0.12f));
            Trait(_radarPiste, PositionRadar(0, 4.5f).x, 2f, new Color(1, 1, 1, 0.35f));
            // Lateral 0 is the rope lane and 4 the outermost lane. Each label is centred on its
            // lane, 90 px wide, and clamped so it stays 2 px inside the radar.
            foreach (var (repere, lat) in new[] { ("CORDE", 0f), ("EXTÉRIEUR", 4f) })
            {
                var etiquette = Texte(_radarPiste, repere, 12, FontStyle.Bold, TextAnchor.MiddleCenter, Pale);
                var x = Mathf.Clamp(PositionRadar(0, lat).x - 45f, 2, RadarLargeur - 2 - 90f);
                Placer(etiquette.rectTransform, Vector2.zero, Vector2.zero, new Vector2(x, 4), new Vector2(90, 16));
            }
            // Attelages : disque coloré, halo quand ça pousse fort dans son dos, traînée pour la vitesse relative
            RectTransform joueurRt = null;
            // Each marker's children are added back to front: trail, halo, white contour (player
            // only), colour disc, then the number on top. The halo reaches 5 px past the marker
            // and the contour 3 px, so both show as rings around the disc.
            foreach (var c2 in c.Coureurs)
            {
                var estJoueur = c2 == joueur;
                var marque = new GameObject("Attelage " + c2.Numero, typeof(RectTransform)).GetComponent<RectTransform>();
                marque.SetParent(_radarPiste, false);
                marque.anchorMin = marque.anchorMax = Vector2.zero;
                marque.pivot = new Vector2(0.5f, 0.5f);
                marque.sizeDelta = new Vector2(MarqueLargeur, MarqueHauteur);
                // The CanvasGroup lets RafraichirRadar dim the whole marker at once when the
                // runner is past the radar's edge.
                _radarGroupes.Add(marque.gameObject.AddComponent<CanvasGroup>());
                var trainee = Boite(marque, "Traînée", new Color(1, 1, 1, 0.28f));
                trainee.type = Image.Type.Simple; trainee.sprite = null;
                trainee.rectTransform.anchorMin = trainee.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                // Trail, halo and marker all start hidden. RafraichirRadar turns them on only once
                // it has a position and a reason to show them.
                trainee.gameObject.SetActive(false);
                _radarTrainees.Add(trainee);
                var halo = Boite(marque, "Halo", RougeVif);
                Etirer(halo.rectTransform); halo.rectTransform.offsetMin = new Vector2(-5, -5); halo.rectTransform.offsetMax = new Vector2(5, 5);
                halo.gameObject.SetActive(false);
                _radarHalos.Add(halo);
                if (estJoueur)
                {
                    var contour = Boite(marque, "Contour", Color.white);
                    Etirer(contour.rectTransform); contour.rectTransform.offsetMin = new Vector2(-3, -3); contour.rectTransform.offsetMax = new Vector2(3, 3);
                }
                var casaque = Boite(marque, "Casaque", estJoueur ? Or : CourseJeu.CouleurCasaque(c2));
                Etirer(casaque.rectTransform);
                if (!estJoueur) casaque.gameObject.AddComponent<Outline>().effectColor = new Color(1, 1, 1, 0.35f);
                var couleur = casaque.color;
                // Perceived brightness uses the 0.3/0.59/0.11 luma weights to choose a readable
                // number colour. Yellow (1,1,0) gives 0.89, above 0.55, so the number is
                // near-black; pure blue gives 0.11, so the number uses Encre.
                var clair = couleur.r * 0.3f + couleur.g * 0.59f + couleur.b * 0.11f > 0.55f;
                Etirer(Texte(marque, c2.Numero.ToString(), 16, FontStyle.Bold, TextAnchor.MiddleCenter, clair ? new Color(0.05f, 0.06f, 0.08f) : Encre).rectTransform);
                marque.gameObject.SetActive(false);
                _radarAttelages.Add(marque);
                if (estJoueur) joueurRt = marque;
            }
            // Moving the player's marker to the last sibling draws it over every rival's marker
            // when they overlap.
            if (joueurRt != null) joueurRt.SetAsLastSibling();
        }

        /// <summary>
        /// Draws a vertical line at x, starting at RadarBas and rising 234 units. The pivot at
        /// bottom-centre keeps the line centred on x whatever its thickness.
        /// </summary>
        void Trait(Transform parent, float x, float epaisseur, Color couleur)
        {
            var trait = Boite(parent, "Trait", couleur);
            trait.type = Image.Type.Simple; trait.sprite = null;
            var rt = trait.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0);
            rt.sizeDelta = new Vector2(epaisseur, 234f);
            rt.anchoredPosition = new Vector2(x, RadarBas);
        }

        /// <summary>
        /// Draws a horizontal line at height y across the track band, from the left margin to the
        /// right margin. The pivot at left-middle keeps it centred on y whatever its thickness.
        /// </summary>
        void TraitHorizontal(Transform parent, float y, float epaisseur, Color couleur)
        {
            var repere = Boite(parent, "Repère", couleur);
            repere.type = Image.Type.Simple; repere.sprite = null;
            var rt = repere.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0, 0.5f);
            rt.sizeDelta = new Vector2(RadarLargeur - 2 * RadarMarge, epaisseur);
            rt.anchoredPosition = new Vector2(RadarMarge, y);
        }

        /// <summary>
        /// Maps a distance ahead of the player and a lateral position to radar pixels. Both inputs
        /// are clamped, so off-range runners stick to the edge. Lateral -0.5..4.5 becomes the 0..1
        /// fraction (lat+0.5)/RadarLignes, mirrored when the rope is on the right. Distance
        /// -RadarDerriere maps to y=36 and RadarDevant maps to the top limit.
        /// </summary>
        Vector2 PositionRadar(float avant, float lat)
        {
            var x = (Mathf.Clamp(lat, -0.5f, 4.5f) + 0.5f) / RadarLignes;
            if (!_cordeAGauche) x = 1f - x;
            const float bas = 36f, haut = RadarHauteur - RadarHaut - 12f;
            var y = (Mathf.Clamp(avant, -RadarDerriere, RadarDevant) + RadarDerriere) / (RadarDevant + RadarDerriere);
            return new Vector2(RadarMarge + x * (RadarLargeur - 2 * RadarMarge), bas + y * (haut - bas)); }

        void RafraichirRadar(Course c, Coureur j, bool miseEnPlace, bool arrivee)
        {
            // Hiding the radar, from settings or at the finish, still lets the push detection
            // below run, so the outside alert works without the radar.
            var montrer = Reglages.Radar && !arrivee;
            if (_radar.gameObject.activeSelf != montrer) _radar.gameObject.SetActive(montrer);
            // The alert is re-anchored only when radar visibility changes, not every frame. In the
            // non-compact layout it sits 8 units below the radar when the radar shows, otherwise
            // at a fixed height.
            if (_alerteSousRadar != montrer)
            {
                // Sous le radar quand il est affiché ; en compact, centrée en haut
                // (en Portrait, accrochée au bas de la colonne de contrôles).
                _alerteSousRadar = montrer;
                if (_compact)
                    Placer(_alerteExterieur, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, Ecran.Portrait ? -BasColonne : -116f), new Vector2(420f, 46f));
                else
                    Placer(_alerteExterieur, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarHaut, montrer ? -(_hautRadar + RadarHauteur + 8f) : -576f), new Vector2(RadarLargeur, 42f));
            }
            if (_courseRadar != c || _joueurRadar != j) PreparerRadar(c, j);
            // Push detection is off during the setup phase, after the finish, and once the player
            // has finished or been disqualified. It also controls whether any trails are shown.
            var pousseVeut = !miseEnPlace && !arrivee && j.Fini < 0 && !j.Disqualifie;
            // Qui est dans son dos, et à quel point ça pousse
            var pousse = double.MinValue;
            double joueurAvant = 0, joueurLat, corde;
            if (montrer) course.Affiche(j, out joueurAvant, out joueurLat, out corde);
            // Pulses between 0 and 1 at 10 radians per second of unscaled time, a cycle of about
            // 0.63 s, so the halo keeps flashing even when the game's time scale changes.
            var eclat = Mathf.Sin(Time.unscaledTime * 10f) * 0.5f + 0.5f;
            // Bounded by both counts in case the marker list and the runner list differ in length.
            for (var i = 0; i < _radarAttelages.Count && i < c.Coureurs.Count; i++)
            {
                var c2 = c.Coureurs[i];
                var estJoueur = c2 == j;
                // A rival pushes when it is between 35 behind and 4 ahead in X, more than 0.55
                // further out in lateral position, and either faster by over 0.15 or already
                // within 4. For example, a rival 10 behind, one lane out and 0.2 faster counts;
                // the same rival at equal speed does not.
                var dansDos = pousseVeut && !estJoueur && !c2.Disqualifie && c2.Fini < 0 && c2.X - j.X > -35 && c2.X - j.X < 4
                    && (c2.Lat - j.Lat > 0.55) && (c2.V > j.V + 0.15 || c2.X - j.X > -4);
                if (dansDos && c2.X - j.X > pousse) pousse = c2.X - j.X;
                // The push test runs before this skip so the alert stays accurate while the radar
                // is hidden.
                if (!montrer) continue;
                var rt = _radarAttelages[i];
                course.Affiche(c2, out var avant2, out var lat2, out _);
                var ecartAvant = (float)(avant2 - joueurAvant);
                // The visible band reaches 28 past the rear edge and 20 past the front. Runners
                // there are drawn at the clamped edge, half transparent and at 0.75 scale, as a
                // sign that they are out of range.
                var visible = !c2.Disqualifie && ecartAvant > -RadarDerriere - 28f && ecartAvant < RadarDevant + 20f;
                if (rt.gameObject.activeSelf != visible) rt.gameObject.SetActive(visible);
                if (!visible) continue;
                var horsRadar = ecartAvant < -RadarDerriere || ecartAvant > RadarDevant;
                rt.anchoredPosition = PositionRadar(ecartAvant, (float)lat2);
                _radarGroupes[i].alpha = horsRadar ? 0.5f : 1f;
                var echelle = horsRadar ? 0.75f : 1f;
                rt.localScale = new Vector3(echelle, echelle, 1);
                // Le halo : il pousse dans votre dos, ou il est en faute
                var poussePar = dansDos;
                var faute = c2.Faute > 0 && c2.Fini < 0;
                var halo = _radarHalos[i];
                // SetActive is called only on change. A pushing rival flashes red, which takes
                // priority over the steady orange of a rival at fault.
                if (halo.gameObject.activeSelf != (poussePar || faute)) halo.gameObject.SetActive(poussePar || faute);
                if (poussePar) halo.color = new Color(RougeVif.r, RougeVif.g, RougeVif.b, Mathf.Lerp(0.3f, 0.95f, eclat));
                else if (faute) halo.color = new Color(Orange.r, Orange.g, Orange.b, 0.85f);
                // La traînée : sa longueur dit l'écart de vitesse avec vous
                var delta = estJoueur ? 0f : (float)(c2.V - j.V);
                // The player never gets a trail, since its delta is forced to 0. Speed gaps of
                // 0.25 or less are ignored.
                var montrerTrainee = pousseVeut && !horsRadar && c2.Fini < 0 && Mathf.Abs(delta) > 0.25f;
                var trainee = _radarTrainees[i];
                if (trainee.gameObject.activeSelf != montrerTrainee) trainee.gameObject.SetActive(montrerTrainee);
                if (montrerTrainee)
                {
                    var prt = trainee.rectTransform;
                    // A faster rival's trail hangs below the disc, behind it on the radar; a
                    // slower one's rises above. The length is 18 units per unit of speed gap,
                    // capped at 46: a gap of 1.5 gives 27, while a gap of 3 gives 54 and is
                    // capped.
                    prt.pivot = new Vector2(0.5f, delta > 0 ? 1f : 0f);
                    prt.anchoredPosition = new Vector2(0, delta > 0 ? -12f : 12f);
                    prt.sizeDelta = new Vector2(8f, Mathf.Min(46f, Mathf.Abs(delta) * 18f));
                    trainee.color = poussePar ? new Color(RougeVif.r, RougeVif.g, RougeVif.b, 0.55f) : new Color(1, 1, 1, 0.28f);
                }
            }
            // This alert is shown only while a rival is pushing from behind.
            var alerte = pousse > double.MinValue;
            if (_alerteExterieur.gameObject.activeSelf != alerte) _alerteExterieur.gameObject.SetActive(alerte);
        }

        /// <summary>
        /// Maps palette slots 0 to 8 to keys 1 to 9. Slot 9 and any other value fall back to key 0,
        /// matching the "1-0" hint on the button.
        /// </summary>
        static KeyControl ToucheChiffre(Keyboard k, int i) => i switch
        {
            0 => k.digit1Key,
            1 => k.digit2Key,
            2 => k.digit3Key,
            3 => k.digit4Key,
            4 => k.digit5Key,
            5 => k.digit6Key,
            6 => k.digit7Key,
            7 => k.digit8Key,
            8 => k.digit9Key,
            _ => k.digit0Key
        };

        /// <summary>La palette d'émojis : un bouton l'ouvre ; sans écran tactile, les touches 1 à 0 sont rappelées.
        /// Les émojis pas encore disponibles portent un verrou BOUTIQUE.</summary>
        void ConstruireEmojis(Transform racine)
        {
            // Building happens only once; a second call with the palette already built does
            // nothing.
            if (_emojiPalette != null) return;
            var tactile = Touchscreen.current != null;
            var bouton = Boite(racine, "Émojis", Fond);
            Placer(bouton.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-210, -376), new Vector2(170, 42));
            var visage = Boite(bouton.transform, "Icône", Color.white);
            visage.sprite = Emojis.Sprite(0); visage.type = Image.Type.Simple; visage.raycastTarget = false;
            Placer(visage.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, 0), new Vector2(30, 30));
            var libelle = Texte(bouton.transform, tactile ? "ÉMOJIS" : "ÉMOJIS  1-0", 16, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Etirer(libelle.rectTransform); libelle.rectTransform.offsetMin = new Vector2(46, 0);
            var bascule = bouton.gameObject.AddComponent<Button>();
            bascule.targetGraphic = bouton;
            // The lock overlays are refreshed each time the palette is toggled, so emojis that
            // become available later lose their BOUTIQUE lock without a rebuild.
            bascule.onClick.AddListener(() =>
            {
                _emojiPalette.SetActive(!_emojiPalette.activeSelf);
                // Verrou sur les émojis pas encore disponibles
                for (var i = 0; i < _emojiVerrous.Count; i++) _emojiVerrous[i].SetActive(!Emojis.Disponible(i));
            });
            var palette = Panneau(racine, "Palette d'émojis", new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -126), new Vector2(860, 86));
            // Twelve cells, 62 px wide and placed every 70 px from x=14, so cell 11 ends at
            // 14+770+62=846, inside the 860 px panel.
            for (var i = 0; i < 12; i++)
            {
                // A copy of the loop variable is taken because a C# for-loop variable is shared by
                // every iteration. Without the copy, each lambda would read the final value, 12.
                var indice = i;
                var cellule = Boite(palette, "Émoji " + Emojis.Noms[i], new Color(1, 1, 1, 0.08f));
                Placer(cellule.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(14 + i * 70, 0), new Vector2(62, 62));
                var dessin = Boite(cellule.transform, "Dessin", Color.white);
                dessin.sprite = Emojis.Sprite(i); dessin.type = Image.Type.Simple; dessin.raycastTarget = false;
                Etirer(dessin.rectTransform); dessin.rectTransform.offsetMin = new Vector2(6, 6); dessin.rectTransform.offsetMax = new Vector2(-6, -6);
                var verrou = Boite(cellule.transform, "Verrou", new Color(0.02f, 0.03f, 0.05f, 0.72f));
                verrou.raycastTarget = false;
                Etirer(verrou.rectTransform);
                Etirer(Texte(verrou.transform, "BOUTIQUE", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Or).rectTransform);
                _emojiVerrous.Add(verrou.gameObject);
                var clic = cellule.gameObject.AddComponent<Button>();
                clic.targetGraphic = cellule;
                // On touch screens, picking an emoji also closes the palette. With a keyboard it
                // stays open.
                clic.onClick.AddListener(() => { EnvoyerEmoji(indice); if (Touchscreen.current != null) _emojiPalette.SetActive(false); });
            }
            _emojiPalette = palette.gameObject; _emojiPalette.SetActive(false);
            _emojiReactions = new GameObject("Réactions", typeof(RectTransform)).GetComponent<RectTransform>();
            _emojiReactions.SetParent(racine, false);
            Placer(_emojiReactions, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-580, -426), new Vector2(240, 240));
        }

        void EnvoyerEmoji(int i)
        {
            var s = SessionEnLigne.Instance;
            // Nothing is sent without an online session or for a locked emoji. A send within 0.7 s
            // of unscaled time after the last accepted one is also dropped.
            if (s == null || !Emojis.Disponible(i) || Time.unscaledTime - _dernierEmoji < 0.7f) return;
            _dernierEmoji = Time.unscaledTime;
            s.EnvoyerEmoji(i);
        }

        /// <summary>Les réactions reçues : pseudo et émoji, en bulles qui ne bloquent pas les clics.</summary>
        void RafraichirEmojis()
        {
            if (_emojiReactions == null) return;
            var s = SessionEnLigne.Instance;
            // Only list entries added since the last seen version are shown. On the first look
            // (_emojiVersionVue below 0) none are, so old reactions are not replayed. The count is
            // capped at the list size: seen 5, now 8, with 2 entries kept gives 2.
            if (s != null && s.VersionEmojis != _emojiVersionVue)
            {
                var neufs = _emojiVersionVue < 0 ? 0 : System.Math.Min(s.VersionEmojis - _emojiVersionVue, s.Emojis.Count);
                _emojiVersionVue = s.VersionEmojis;
                for (var i = s.Emojis.Count - neufs; i < s.Emojis.Count; i++)
                {
                    var e = s.Emojis[i];
                    // Indices outside the 12 palette slots are skipped, so Emojis.Sprite and the
                    // name labels only receive valid slots.
                    if (e.Emoji < 0 || e.Emoji >= 12) continue;
                    AjouterReaction(e);
                    // The player-label component is looked up lazily and cached, and its emoji
                    // display is skipped if the component is absent.
                    if (_etiquettesJoueurs == null) _etiquettesJoueurs = GetComponent<EtiquettesJoueurs>();
                    if (_etiquettesJoueurs != null) _etiquettesJoueurs.MontrerEmoji(e.JoueurId, e.Emoji);
                }
            }
            // Les bulles s'effacent puis disparaissent au bout de quatre secondes
            for (var i = _reactions.Count - 1; i >= 0; i--)
            {
                var vieux = Time.unscaledTime - _reactions[i].t0;
                if (vieux > 4f) { Destroy(_reactions[i].rt.gameObject); _reactions.RemoveAt(i); continue; }
                _reactions[i].groupe.alpha = Mathf.Clamp01((4f - vieux) / 0.8f);
            }
            // The newest bubble, last in the list, sits at the top, and each older one is pushed
            // 60 units lower.
            for (var i = 0; i < _reactions.Count; i++)
                _reactions[i].rt.anchoredPosition = new Vector2(0, -((_reactions.Count - 1 - i) * 60));
        }

        void AjouterReaction(LigneEmoji e)
        {
            var bulle = Boite(_emojiReactions, "Réaction", Fond);
            bulle.raycastTarget = false;
            var rt = bulle.rectTransform;
            // Anchoring and pivoting at the top-right corner lets RafraichirEmojis stack bubbles
            // by moving only their y.
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(1, 1); rt.sizeDelta = new Vector2(240, 54);
            var groupe = bulle.gameObject.AddComponent<CanvasGroup>();
            groupe.blocksRaycasts = false;
            var dessin = Boite(bulle.transform, "Émoji", Color.white);
            dessin.sprite = Emojis.Sprite(e.Emoji); dessin.type = Image.Type.Simple; dessin.raycastTarget = false;
            Placer(dessin.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(42, 42));
            // Angle brackets in the pseudo are swapped for look-alike characters so a name cannot
            // be read as rich-text markup. A null pseudo becomes empty.
            var nom = Texte(bulle.transform, (e.Pseudo ?? "").Replace("<", "‹").Replace(">", "›") + (e.Spectateur ? " (spect.)" : ""),
                18, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
            Etirer(nom.rectTransform); nom.rectTransform.offsetMin = new Vector2(58, 0); nom.rectTransform.offsetMax = new Vector2(-8, 0);
            _reactions.Add(new Reaction { rt = rt, groupe = groupe, t0 = Time.unscaledTime });
            // At most four bubbles are kept; adding a fifth destroys the oldest one.
            if (_reactions.Count > 4) { Destroy(_reactions[0].rt.gameObject); _reactions.RemoveAt(0); }
        }

        void ConstruireChevalTire(Transform racine)
        {
            // Building happens once. The panel starts hidden and RafraichirChevalTire decides when
            // to show it.
            if (_chevalTire != null) return;
            var panneau = Panneau(racine, "Cheval tiré au sort", new Vector2(0, 1), new Vector2(0, 1), new Vector2(RadarHaut, -208f), new Vector2(470, 150));
            _chevalTireTitre = Texte(panneau, "VOTRE CHEVAL TIRÉ AU SORT", 14, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            Placer(_chevalTireTitre.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -9), new Vector2(440, 20));
            _chevalTireNom = Texte(panneau, "", 24, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_chevalTireNom.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -29), new Vector2(440, 32));
            _chevalTireFiche = Texte(panneau, "", 14, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _chevalTireFiche.lineSpacing = 1f;
            _chevalTireFiche.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_chevalTireFiche.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -63), new Vector2(440, 82));
            _chevalTire = panneau.gameObject;
            _chevalTire.SetActive(false);
        }

        void RafraichirChevalTire(bool miseEnPlace)
        {
            if (_chevalTire == null) return;
            var s = SessionEnLigne.Instance;
            // En ligne (hors spectateur) : le cheval tiré au sort du joueur
            ChevalEcurie monCheval = course.EnLigne && s != null && !course.Spectateur ? s.MonChevalTire : null;
            // Sans cheval tiré : le terrain du jour, sauf en mode simple
            var montrer = miseEnPlace && (monCheval != null || (course.Terrain >= 0 && !_simple));
            if (_chevalTire.activeSelf != montrer) _chevalTire.SetActive(montrer);
            if (!montrer) return;
            // The ground index is clamped to 0..3 before indexing the name and effect tables, and
            // the shoeing index is clamped the same way.
            var ter = Mathf.Clamp(course.Terrain, 0, 3);
            var terrain = "terrain " + Ferrures.NomsTerrain[ter];
            if (monCheval != null)
            {
                _chevalTireTitre.text = ("Votre cheval tiré  ·  " + Ferrures.Noms[Mathf.Clamp(s.MaFerrure, 0, 3)] + "  ·  " + terrain).ToUpperInvariant();
                _chevalTireNom.text = monCheval.Nom;
                _chevalTireFiche.text = Catalogue.Fiche(monCheval);
            }
            else
            {
                _chevalTireTitre.text = "TERRAIN DU JOUR";
                if (course.Spectateur)
                {
                    // Capitalises only the first letter of the built ground text.
                    _chevalTireNom.text = terrain.Substring(0, 1).ToUpper() + terrain.Substring(1);
                    _chevalTireFiche.text = Ferrures.EffetsTerrain[ter];
                }
                else
                {
                    // Online, the shoeing comes from the session (0 without one); offline, it
                    // comes from the local player.
                    var ma = course.EnLigne ? (s != null ? s.MaFerrure : 0) : course.Joueur.Ferrure;
                    // En ligne : pieds comptés à 60 et usure nulle
                    var pieds = course.EnLigne ? 60 : course.Joueur.Pieds;
                    // The title is built in mixed case and then upper-cased in one step, like the
                    // drawn-horse title above.
                    _chevalTireTitre.text = ("Terrain du jour  ·  " + Ferrures.Noms[Mathf.Clamp(ma, 0, 3)]).ToUpperInvariant();
                    _chevalTireNom.text = terrain.Substring(0, 1).ToUpper() + terrain.Substring(1);
                    _chevalTireFiche.text = Ferrures.EffetsTerrain[ter] + "\n" + Ferrures.Conseil(ma, pieds, ter, course.EnLigne ? 0 : ParametresCourse.Usure);
                }
            }
        }
    }
}
