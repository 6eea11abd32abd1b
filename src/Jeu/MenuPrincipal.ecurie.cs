/*
 * Drives two menu screens: the online lobby, refreshed by SuivreReunion from the state
 * SessionEnLigne holds, and the stable, where the player picks a horse and, before a race, a
 * shoeing. ConstruireEcurie builds the stable widgets once. MontrerCheval then fills them for the
 * horse being viewed, and MontrerListeEcurie decides whether the list, the horse sheet or both are
 * visible. On touch screens the list and the sheet alternate through _ficheEnFenetre. The flags
 * _avantCourse, set by AvantLaCourse, and _chevalPourReunion change the titles and button labels,
 * and they decide where RETOUR and the choose button lead.
 */
using System;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    // Le salon en ligne et l'écurie (SÉLECTION et avant-course) — partie de MenuPrincipal.
    public sealed partial class MenuPrincipal
    {
        /// <summary>
        /// Rebuilds the lobby view from SessionEnLigne.Instance. While the online menu is active it
        /// only switches to the lobby or updates the status line. Otherwise it rewrites the lobby
        /// texts only when VersionSalon has changed.
        /// </summary>
        private void SuivreReunion()
        {
            SessionEnLigne s = SessionEnLigne.Instance;
            // Revenir au menu (ECHAP) laisse la réunion en fond : on y retourne sans
            // repartir d'une coquille du menu qui ne sait plus rien dire.
            if (_enLigne.activeSelf)
            {
                // A meeting that exists and is not Terminee takes over the screen. Otherwise the
                // status line is set in this order: no session, then an error in red, then
                // connecting in gold, and last the connecting message is cleared once the
                // connection has ended.
                if (s != null && s.Salon != null && s.Salon.Etat != Simulation.EtatReunion.Terminee)
                    Afficher(_salon);
                else if (s == null)
                { if (_statutEnLigne.color != Rouge) _statutEnLigne.text = ""; }
                else if (s.Erreur != null)
                { _statutEnLigne.text = s.Erreur; _statutEnLigne.color = Rouge; }
                else if (s.ConnexionEnCours)
                { _statutEnLigne.text = "Connexion au serveur…"; _statutEnLigne.color = Or; }
                else if (_statutEnLigne.text == "Connexion au serveur…") _statutEnLigne.text = "";
                return;
            }
            // Le salon se met à jour dans SessionEnLigne : sans nouveauté, on n'écrit rien,
            // pour que le texte et la mise en page ne bougent pas.
            if (s == null || s.Salon == null) { Afficher(_enLigne); return; }
            Reseau.InfoSalon p = s.Salon;
            // Written on every call, before the version check, so an error disappears from the
            // lobby once ErreurDepuis reaches 8, even when nothing else changes.
            _salonStatut.text = s.Erreur != null && s.ErreurDepuis < 8f ? s.Erreur : "";
            // Between races the whole view is rebuilt on each call, because the countdown in
            // Compte changes without a version bump.
            if (s.VersionSalon == _versionSalonVue && p.Etat != Simulation.EtatReunion.EntreCourses)
                return; // le décompte des courses défile encore à chaque image
            _versionSalonVue = s.VersionSalon;
            _salonCode.text = "CODE DE LA PARTIE :  " + p.Code;
            // The Clamp keeps the NomsTerrain lookup inside indexes 0 to 3. For example, a
            // TerrainProchain of -1 shows the name at index 0.
            _salonDetail.text = "Grand-Bois" + (p.Nocturne ? " en nocturne" : "") + (p.Privee ? "  ·  privée" : "")
                                + (p.ArmesEgales ? "  ·  armes égales" : "")
                                + "  ·  " + p.NombreCourses + " courses  ·  " + (p.Etat == Simulation.EtatReunion.Salon ? "1re : " : "prochaine : ")
                                + p.NomCourse + "  ·  terrain " + Simulation.Ferrures.NomsTerrain[Mathf.Clamp(s.TerrainProchain, 0, 3)];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Stays true only if every connected player other than the host is ready. The host and
            // players who have left never block it. It only changes the launch label, not whether
            // the button appears.
            bool toutLeMonde = true;
            foreach (Simulation.Engage e in p.Engages)
            {
                bool hote = e.Id == p.HoteId;
                if (!hote && e.Connecte && !e.Pret) toutLeMonde = false;
                sb.Append(hote ? "<color=#F2C24F>★</color>  " : "     ");
                sb.Append(e.Id == s.MonId ? "<b>" + e.Pseudo + "</b>" : e.Pseudo);
                if (!string.IsNullOrEmpty(e.NomCheval)) sb.Append("<size=21><color=#F5F2E8A0>  ·  " + e.NomCheval + "</color></size>");
                sb.Append("   ");
                sb.Append(!e.Connecte ? "<color=#F5F2E870>parti</color>"
                        : hote ? "<color=#F5F2E899>hôte</color>"
                        : e.Pret ? "<color=#57C27A>PRÊT</color>" : "<color=#F5F2E899>en attente</color>");
                // Points appear only once the meeting has left the Salon state.
                if (p.Etat != Simulation.EtatReunion.Salon)
                    sb.Append("   <color=#F2C24F>" + e.Points + " pts</color>");
                sb.Append('\n');
            }
            _salonJoueurs.text = sb.ToString();
            // Le cheval tiré est affiché dans le salon
            MontrerMonChevalDeReunion(p);
            bool avant = p.Etat == Simulation.EtatReunion.Salon;
            // Only the host can launch, before the meeting starts, and never for a ranked game,
            // which starts from its countdown.
            _boutonLancer.SetActive(avant && s.SuisHote && !p.Classee);
            _texteLancer.text = toutLeMonde ? "LANCER LA RÉUNION" : "LANCER (ATTENTE)";
            Simulation.Engage moi = s.Moi;
            // No entry of their own means this client is a host watching without a place.
            bool spectateur = moi == null; // hôte qui regarde : il n'a pas de place
            // Players who are not the host can always mark themselves ready, while the host gets
            // the button only between races. Neither case applies to spectators or ranked games.
            _boutonPret.SetActive(!spectateur && !p.Classee && (!s.SuisHote || p.Etat == Simulation.EtatReunion.EntreCourses));
            // activeSelf equal to spectateur means the card is in the wrong state, so SetActive
            // runs only when a change is needed.
            if (_carteCheval != null && _carteCheval.activeSelf == spectateur) _carteCheval.SetActive(!spectateur);
            _textePret.text = moi != null && moi.Pret ? "PRÊT ✓" : "JE SUIS PRÊT";
            int connectes = 0;
            foreach (Simulation.Engage e in p.Engages) if (e.Connecte) connectes++;
            // The help text is chosen in this order: spectator, ranked game before the start,
            // between races, host, then guest.
            _salonAide.text = spectateur
                ? "Vous regardez cette réunion : chaque course s'affiche à son départ."
                : p.Classee && avant
                    ? "Partie classée : départ dans " + Mathf.CeilToInt(Mathf.Max(0f, p.Compte)) + " s.  "
                      + connectes + (connectes > 1 ? " joueurs sont là" : " joueur pour l'instant")
                      + " — les places libres seront tenues par l'ordinateur. Cette course comptera pour votre note et votre division."
                : p.Etat == Simulation.EtatReunion.EntreCourses
                    ? "Réunion en cours : vous courrez « " + p.NomCourse + " », au départ dans "
                      + Mathf.CeilToInt(p.Compte) + " s, sur terrain " + Simulation.Ferrures.NomsTerrain[Mathf.Clamp(s.TerrainProchain, 0, 3)] + " : choisissez la ferrure."
                    : s.SuisHote
                        ? "Donnez le code " + p.Code + " à vos amis : JOUER EN LIGNE, puis REJOINDRE AVEC UN CODE."
                        : "Découvrez votre cheval tiré au sort, choisissez votre tenue, puis JE SUIS PRÊT : l'hôte lance la réunion.";
        }

        // L'écurie : les spécialités et leurs chevaux à gauche, la fiche du cheval regardé à droite
        private void ConstruireEcurie(Transform racine)
        {
            // Places every stable widget at fixed coordinates under racine. PeutGrossir lets the
            // screen-fitting component enlarge this group.
            _ecurie = Groupe(racine, "Écurie");
            AjusterEcran ajuste = _ecurie.GetComponent<AjusterEcran>();
            if (ajuste != null) ajuste.PeutGrossir = true;
            Transform t = _ecurie.transform;
            _titreEcurie = Texte(t, "", 24, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            Placer(_titreEcurie.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -300f), new Vector2(760f, 30f));
            // One button per specialty. Indexes at or past NombreSpecialites open the random draw,
            // as OuvrirSpecialite shows. Copying i into famille gives each lambda its own index
            // instead of the shared loop variable's final value.
            for (int i = 0; i < _boutonsSpecialites.Length; i++)
            {
                int famille = i;
                // Buttons stack 54 units apart. For example, i = 2 sits at y -444.
                GameObject bouton = Bouton(t, "", new Vector2(110f, -336 - i * 54), false, () => OuvrirSpecialite(famille), new Vector2(330f, 46f), 19);
                Text texte = bouton.GetComponentInChildren<Text>();
                texte.alignment = TextAnchor.MiddleLeft;
                texte.rectTransform.offsetMin = new Vector2(18f, 0f);
                texte.rectTransform.offsetMax = new Vector2(-12f, 0f);
                _boutonsSpecialites[i] = bouton;
            }
            _specialiteNom = Texte(t, "", 24, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_specialiteNom.rectTransform, new Vector2(0f, 1f), new Vector2(464f, -336f), new Vector2(420f, 28f));
            _specialiteAide = Texte(t, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _specialiteAide.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_specialiteAide.rectTransform, new Vector2(0f, 1f), new Vector2(464f, -368f), new Vector2(420f, 52f));
            // Slots for the horses of the specialty being viewed, 58 units apart. rang is copied
            // for the same closure reason as famille.
            for (int i = 0; i < _boutonsChevaux.Length; i++)
            {
                int rang = i;
                GameObject bouton = Bouton(t, "", new Vector2(464f, -428 - i * 58), false, () => OuvrirChevalDeLaListe(rang), new Vector2(420f, 50f), 19);
                Text texte = bouton.GetComponentInChildren<Text>();
                texte.alignment = TextAnchor.MiddleLeft;
                texte.rectTransform.offsetMin = new Vector2(18f, 0f);
                texte.rectTransform.offsetMax = new Vector2(-12f, 0f);
                _boutonsChevaux[i] = bouton;
            }
            _retourEcurie = Bouton(t, "RETOUR", new Vector2(110f, -880f), false, () =>
            {
                // RETOUR returns to the saved previous screen only when the stable was opened
                // before a race or for a meeting. Otherwise it goes to the home screen.
                // _avantCourse is left as it is.
                bool revenir = (_avantCourse || _chevalPourReunion) && _ecranPrecedent != null;
                _chevalPourReunion = false;
                Afficher(revenir ? _ecranPrecedent : _accueil);
            }, new Vector2(260f, 70f), 28);
            // Toggles the warm-up choice, then refreshes the displays that depend on it.
            _boutonChauffeEcurie = Bouton(t, "", new Vector2(390f, -880f), false, () =>
            {
                EchauffementChoisi = !EchauffementChoisi;
                MontrerNuit();
                MontrerChauffeEcurie();
            }, new Vector2(340f, 70f), 24);

            Image fiche = Boite(t, "Fiche du cheval", Fond);
            Placer(fiche.rectTransform, new Vector2(0f, 1f), new Vector2(960f, -300f), new Vector2(820f, 690f));
            _ficheCheval = fiche.rectTransform;
            Transform f = fiche.transform;
            _chevalProfil = Texte(f, "", 24, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            // The sheet's rows are laid out by top offset: profile, name at 60, description at
            // 122, then the gauges from 214.
            HautEtire(_chevalProfil.rectTransform, 34f, 34f, MargePortrait, 32f);
            _chevalNom = Texte(f, "", PlancherDuDoigt, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
            HautEtire(_chevalNom.rectTransform, 34f, 34f, 60f, 50f);
            _chevalDescription = Texte(f, "", 23, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _chevalDescription.horizontalOverflow = HorizontalWrapMode.Wrap;
            HautEtire(_chevalDescription.rectTransform, 34f, 34f, 122f, 70f);
            // Each gauge row sits at y = 214 + 52 × i, so at 214, 266 and so on. The label takes
            // the left 37% of the width, the bar 37% to 86%, and the value the rest. The gold fill
            // is anchored to the full bar, and MontrerCheval narrows its anchorMax.x to the level.
            for (int i = 0; i < NomsJauges.Length; i++)
            {
                float y = 214 + i * 52;
                Text nom = Texte(f, NomsJauges[i], 20, FontStyle.Bold, TextAnchor.MiddleLeft, Pale);
                _nomsJauges[i] = nom;
                HautEtire(nom.rectTransform, 34f, 34f, y, 36f);
                nom.rectTransform.anchorMax = new Vector2(0.37f, 1f);
                nom.rectTransform.offsetMax = new Vector2(-8f, -y);
                Image jauge = Boite(f, "Jauge", new Color(1f, 1f, 1f, 0.1f));
                HautEtire(jauge.rectTransform, 0f, 0f, y + 8f, 20f);
                jauge.rectTransform.anchorMin = new Vector2(0.37f, 1f);
                jauge.rectTransform.anchorMax = new Vector2(0.86f, 1f);
                jauge.rectTransform.offsetMin = new Vector2(0f, -y - 28f);
                jauge.rectTransform.offsetMax = new Vector2(0f, -y - 8f);
                _jauges[i] = Boite(jauge.transform, "Niveau", Or);
                Ancrer(_jauges[i].rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                _textesJauges[i] = Texte(f, "", 20, FontStyle.Bold, TextAnchor.MiddleRight, Encre);
                HautEtire(_textesJauges[i].rectTransform, 0f, 34f, y, 36f);
                _textesJauges[i].rectTransform.anchorMin = new Vector2(0.86f, 1f);
            }
            _chevalDetails = Texte(f, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _chevalDetails.horizontalOverflow = HorizontalWrapMode.Wrap;
            HautEtire(_chevalDetails.rectTransform, 34f, 34f, 478f, 60f);

            // Saves the viewed horse as the career choice. With a session but no lobby the session
            // is closed, and with a lobby ChoisirCheval is sent. The button then either returns to
            // the lobby, starts the awaited race, or just closes the sheet and refills the stable.
            GameObject choisir = Bouton(f, "", new Vector2(34f, -548f), true, () =>
            {
                Carriere.Donnees.cheval = _chevalRegarde;
                Carriere.Enregistrer();
                SessionEnLigne s = SessionEnLigne.Instance;
                if (s != null && s.Salon == null) SessionEnLigne.Fermer();
                if (s != null && s.Salon != null) s.ChoisirCheval();
                if (_chevalPourReunion)
                {
                    _chevalPourReunion = false;
                    Afficher(_salon);
                    MontrerMonChevalDeReunion(s != null ? s.Salon : null);
                    return;
                }
                if (_avantCourse)
                {
                    // Both flags are cleared before Lancer, so a later visit to the stable is not
                    // treated as pre-race or as a full-page sheet.
                    _avantCourse = false;
                    _ficheEnFenetre = false;
                    Lancer(_offreAttendue, false);
                    return;
                }
                RefermerLaFiche();
                RemplirEcurie();
            }, new Vector2(370f, 62f), 24);
            // The anchors override the position passed to Bouton. The button fills the left half
            // of the sheet, between y -548 and -610.
            RectTransform rc = (RectTransform)choisir.transform;
            rc.anchorMin = new Vector2(0f, 1f);
            rc.anchorMax = new Vector2(0.5f, 1f);
            rc.pivot = new Vector2(0.5f, 1f);
            rc.offsetMin = new Vector2(34f, -610f);
            rc.offsetMax = new Vector2(-8f, -548f);
            _texteChoisir = choisir.GetComponentInChildren<Text>();
            _boutonChoisirCheval = choisir;

            // Saves a fresh seed for the random draw. The online session is touched only when the
            // drawn horse is the player's current choice. MontrerCheval then shows the new draw.
            _boutonRetirer = Bouton(f, "RETIRER AU SORT", new Vector2(420f, -548f), false, () =>
            {
                Carriere.Donnees.graineTirage = Carriere.NouvelleGraine();
                Carriere.Enregistrer();
                SessionEnLigne s = SessionEnLigne.Instance;
                if (s != null && s.Salon == null && Carriere.Donnees.cheval == Ecurie.IndexTirage) SessionEnLigne.Fermer();
                if (s != null && s.Salon != null && Carriere.Donnees.cheval == Ecurie.IndexTirage) s.ChoisirCheval();
                MontrerCheval(Ecurie.IndexTirage);
            }, new Vector2(366f, 62f), 24);
            RectTransform rr = (RectTransform)_boutonRetirer.transform;
            rr.anchorMin = new Vector2(0.5f, 1f);
            rr.anchorMax = new Vector2(1f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            rr.offsetMin = new Vector2(8f, -610f);
            rr.offsetMax = new Vector2(-34f, -548f);

            // FERMER uses the same right-half slot as RETIRER AU SORT. MontrerListeEcurie hides it
            // on the draw page, so the two never show together.
            _fermerFiche = Bouton(f, "FERMER", Vector2.zero, false, RefermerLaFiche, new Vector2(366f, 62f), 24);
            RectTransform rf = (RectTransform)_fermerFiche.transform;
            rf.anchorMin = new Vector2(0.5f, 1f);
            rf.anchorMax = new Vector2(1f, 1f);
            rf.pivot = new Vector2(0.5f, 1f);
            rf.offsetMin = new Vector2(8f, -610f);
            rf.offsetMax = new Vector2(-34f, -548f);
            _fermerFiche.SetActive(false);

            _statistiques = Texte(f, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _statistiques.horizontalOverflow = HorizontalWrapMode.Wrap;
            HautEtire(_statistiques.rectTransform, 34f, 34f, 626f, 56f);
            _ferrureTitre = Texte(f, "", 20, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            HautEtire(_ferrureTitre.rectTransform, 34f, 34f, 700f, 28f);
            // Four shoeing buttons, each taking a quarter of the sheet width. For example, i = 1
            // spans 0.25 to 0.5. The outer edges get a 14-unit margin and the inner edges 3 units
            // on each side.
            for (int i = 0; i < _boutonsFerrure.Length; i++)
            {
                int ferrure = i;
                _boutonsFerrure[i] = Bouton(f, Ferrures.Boutons[i], Vector2.zero, false, () =>
                {
                    // Records the choice and redraws the shoeing area for the horse being viewed.
                    FerrureChoisie = ferrure;
                    MontrerFerrure(Carriere.Cheval(_chevalRegarde));
                }, new Vector2(180f, 52f), 16);
                RectTransform rb = (RectTransform)_boutonsFerrure[i].transform;
                rb.anchorMin = new Vector2(i / 4f, 1f);
                rb.anchorMax = new Vector2((i + 1) / 4f, 1f);
                rb.pivot = new Vector2(0.5f, 1f);
                rb.offsetMin = new Vector2(i == 0 ? 14f : 3f, -788f);
                rb.offsetMax = new Vector2(i == 3 ? -14f : -3f, -736f);
            }
            _ferrureConseil = Texte(f, "", 18, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _ferrureConseil.horizontalOverflow = HorizontalWrapMode.Wrap;
            HautEtire(_ferrureConseil.rectTransform, 34f, 34f, 800f, 56f);
        }

        // Les chevaux se choisissent par spécialité : le catalogue est plat et ordonné,
        // une entrée par trotteur. Le dernier bouton tire un trotteur au hasard.
        private int[] ChevauxDeLaFamille()
        {
            // A specialty index at or past NombreSpecialites is the random-draw page, whose list
            // is the single draw entry.
            if (_specialiteRegardee >= Ecurie.NombreSpecialites) return new[] { Ecurie.IndexTirage };
            return Ecurie.DeLaSpecialite(Ecurie.Specialites[_specialiteRegardee, 0]);
        }

        private void OuvrirSpecialite(int famille)
        {
            // The random family opens the drawn horse, and any other family opens its first horse.
            // An empty family leaves the view unchanged.
            if (famille >= Ecurie.NombreSpecialites) { MontrerCheval(Ecurie.IndexTirage); return; }
            int[] trotteurs = Ecurie.DeLaSpecialite(Ecurie.Specialites[famille, 0]);
            if (trotteurs.Length > 0) MontrerCheval(trotteurs[0]);
        }

        // Choisir un trotteur le montre à droite ; sur téléphone, sa fiche passe en plein écran
        private void OuvrirChevalDeLaListe(int rang)
        {
            int[] liste = ChevauxDeLaFamille();
            // A rank outside the current family's list is ignored.
            if (rang < 0 || rang >= liste.Length) return;
            MontrerCheval(liste[rang]);
            // On a touch screen the chosen horse's sheet replaces the list.
            if (Ecran.Tactile) { _ficheEnFenetre = true; MontrerListeEcurie(); }
        }

        private void RefermerLaFiche()
        {
            _ficheEnFenetre = false;
            MontrerListeEcurie();
        }

        // Sur téléphone, l'écurie alterne entre la liste des chevaux et la fiche
        // du cheval qu'on regarde : chaque chose à sa page.
        private void MontrerListeEcurie()
        {
            PoserFicheAuDoigt();
            bool doigt = Ecran.Tactile;
            // Off touch screens both parts show. On touch screens exactly one shows, depending on
            // _ficheEnFenetre.
            bool liste = !doigt || !_ficheEnFenetre;
            bool fiche = !doigt || _ficheEnFenetre;
            Voir(_titreEcurie ? _titreEcurie.gameObject : null, liste);
            foreach (GameObject go in _boutonsSpecialites) Voir(go, liste);
            Voir(_specialiteNom ? _specialiteNom.gameObject : null, liste);
            // sur téléphone en portrait, l'aide de la spécialité se cache
            Voir(_specialiteAide ? _specialiteAide.gameObject : null, liste && (!doigt || !Ecran.Portrait));
            int[] trotteurs = ChevauxDeLaFamille();
            // Only as many horse buttons as the family has horses are shown.
            for (int i = 0; i < _boutonsChevaux.Length; i++) Voir(_boutonsChevaux[i], liste && i < trotteurs.Length);
            Voir(_retourEcurie, liste);
            // The warm-up toggle exists only before a race.
            Voir(_boutonChauffeEcurie, liste && _avantCourse);
            if (_ficheCheval != null) Voir(_ficheCheval.gameObject, fiche);
            Voir(_fermerFiche, doigt && _ficheEnFenetre && _chevalRegarde != Ecurie.IndexTirage);
            AdapterEcran();
        }

        // SetActive (et donc pose de la mise en page) seulement si la visibilité change
        private static void Voir(GameObject go, bool visible)
        {
            // Skips SetActive when nothing changes, so no layout rebuild is triggered.
            if (go != null && go.activeSelf != visible) go.SetActive(visible);
        }

        private void MontrerCheval(int index)
        {
            // Returns early until ConstruireEcurie has filled the button arrays.
            if (_boutonsSpecialites[0] == null) return;
            // Any index other than the draw is clamped into the catalog. For example, -5 becomes
            // 0.
            _chevalRegarde = index == Ecurie.IndexTirage ? index : Mathf.Clamp(index, 0, Ecurie.Chevaux.Length - 1);
            ChevalEcurie cheval = Carriere.Cheval(_chevalRegarde);
            bool tirageAuSort = _chevalRegarde == Ecurie.IndexTirage;
            int votre = Carriere.Donnees.cheval;
            // The draw gets the specialty index NombreSpecialites, which matches the last
            // specialty button.
            _specialiteRegardee = tirageAuSort ? Ecurie.NombreSpecialites : Ecurie.IndexSpecialite(_chevalRegarde);
            for (int i = 0; i < _boutonsSpecialites.Length; i++)
            {
                if (_boutonsSpecialites[i] == null) continue;
                bool aleatoire = i >= Ecurie.NombreSpecialites;
                // The check mark goes on the family holding the player's horse, or on the draw
                // button when the player's pick is the draw.
                bool contientVotre = aleatoire ? votre == Ecurie.IndexTirage : votre != Ecurie.IndexTirage && Ecurie.IndexSpecialite(votre) == i;
                _boutonsSpecialites[i].GetComponentInChildren<Text>().text = (contientVotre ? "✓  " : "") + (aleatoire ? "TIRAGE AU SORT" : Ecurie.Specialites[i, 1]);
                // The draw is tinted gold and the others pale. The family being viewed gets the
                // stronger alpha.
                _boutonsSpecialites[i].GetComponent<Image>().color = aleatoire
                    ? new Color(0.95f, 0.76f, 0.31f, i == _specialiteRegardee ? 0.45f : 0.22f)
                    : new Color(0.96f, 0.95f, 0.91f, i == _specialiteRegardee ? 0.32f : 0.14f);
            }
            _specialiteNom.text = tirageAuSort ? "UN CHEVAL AU HASARD" : Ecurie.Specialites[_specialiteRegardee, 1];
            _specialiteAide.text = tirageAuSort ? "Un trotteur différent à chaque tirage, du cheval modeste au crack." : Ecurie.Specialites[_specialiteRegardee, 2];
            int[] liste = ChevauxDeLaFamille();
            for (int i = 0; i < _boutonsChevaux.Length; i++)
            {
                if (_boutonsChevaux[i] == null) continue;
                bool present = i < liste.Length;
                // Slots past the list length are hidden, and SetActive runs only on a change.
                if (_boutonsChevaux[i].activeSelf != present) _boutonsChevaux[i].SetActive(present);
                if (!present) continue;
                int qui = liste[i];
                ChevalEcurie nomme = Carriere.Cheval(qui);
                _boutonsChevaux[i].GetComponentInChildren<Text>().text = (qui == votre ? "✓  " : "") + Carriere.NomDuCheval(qui) + "  ·  niveau " + Ecurie.Niveau(nomme);
                _boutonsChevaux[i].GetComponent<Image>().color = qui == Ecurie.IndexTirage ? new Color(0.95f, 0.76f, 0.31f, qui == _chevalRegarde ? 0.45f : 0.22f) : new Color(0.96f, 0.95f, 0.91f, qui == _chevalRegarde ? 0.32f : 0.14f);
            }
            bool doigt = Ecran.Tactile;
            // The title follows the mode: pre-race, meeting pick, or plain choice. Touch screens
            // get the shorter wording.
            _titreEcurie.text = _avantCourse ? (doigt ? "AVANT LA COURSE" : "AVANT LA COURSE : UN CHEVAL DE L'ÉCURIE, OU TIREZ-EN UN AU SORT")
                : _chevalPourReunion ? (doigt ? "LE CHEVAL DE VOTRE PROCHAINE COURSE" : "RÉUNION EN LIGNE : LE CHEVAL DE VOTRE PROCHAINE COURSE")
                : "CHOISISSEZ VOTRE CHEVAL";
            _boutonRetirer.SetActive(tirageAuSort);
            MontrerChauffeEcurie();
            MontrerFerrure(cheval);
            _chevalProfil.text = cheval.Profil.ToUpperInvariant();
            _chevalNom.text = Carriere.NomDuCheval(_chevalRegarde);
            _chevalDescription.text = cheval.Description;
            // Five levels on a 0 to 100 scale, in the order of NomsJauges. For example, 73.6 fills
            // 0.736 of the bar and shows "74". Values outside the scale are clamped for the fill.
            double[] niveaux = { cheval.Qualites.Vitesse, cheval.Qualites.Endurance, cheval.Qualites.Acceleration, cheval.Qualites.Mental, cheval.Monte };
            for (int i = 0; i < niveaux.Length; i++)
            {
                _jauges[i].rectTransform.anchorMax = new Vector2(Mathf.Clamp01((float)niveaux[i] / 100f), 1f);
                _jauges[i].rectTransform.offsetMin = Vector2.zero;
                _jauges[i].rectTransform.offsetMax = Vector2.zero;
                _textesJauges[i].text = Mathf.RoundToInt((float)niveaux[i]).ToString();
            }
            // sur téléphone en portrait, les statistiques se cachent
            if (_statistiques != null) { bool jaugesADroite = !Ecran.Tactile || !Ecran.Portrait; if (_statistiques.gameObject.activeSelf != jaugesADroite) _statistiques.gameObject.SetActive(jaugesADroite); }
            // The level prefix appears only for the draw, whose level is not shown on a list
            // button. Robe is clamped into NomsRobes.
            _chevalDetails.text = (tirageAuSort ? "niveau " + Ecurie.Niveau(cheval) + " / 100  ·  " : "") + NomsRobes[Mathf.Clamp(cheval.Robe, 0, NomsRobes.Length - 1)]
                + "  ·  à son meilleur sur " + Metres(cheval.DistancePreferee) + (cheval.Paresseux ? "  ·  paresseux : il faut le pousser" : cheval.Fougueux ? "  ·  fougueux : il part vite et s'use" : "");
            // Before a race or for a meeting the button runs with this horse. Otherwise it shows
            // whether this horse is already the player's.
            _texteChoisir.text = _avantCourse || _chevalPourReunion ? "COURIR AVEC LUI" : (_chevalRegarde == votre ? "VOTRE CHEVAL ✓" : "PRENDRE CE CHEVAL");
        }

        // Avant la course : on voit les chevaux de l'écurie, on choisit
        // celui qu'on met au départ ou on en tire un au sort, puis la course attendue se court.
        private void AvantLaCourse(Offre offre)
        {
            // The order matters. The offer, the return screen and the terrain are stored, and
            // _avantCourse is set, before MontrerCheval runs, so its titles, labels and shoeing
            // area use the pre-race state.
            _offreAttendue = offre;
            // Returns to the choice screen if it was open, and to the home screen otherwise.
            _ecranPrecedent = _choix != null && _choix.activeSelf ? _choix : _accueil;
            // Le terrain se tire avant de choisir
            _terrainAttendu = Ferrures.TirerTerrain(new System.Random());
            _avantCourse = true;
            Afficher(_ecurie);
            _ficheEnFenetre = false; // sur téléphone on arrive sur la liste des chevaux
            MontrerCheval(Carriere.Donnees.cheval);
            RemplirEcurie();
            MontrerListeEcurie();
        }

        // Le choix de la ferrure se fait à l'écurie, avant la course, selon le terrain tiré
        // et les pieds du cheval.
        private void MontrerFerrure(ChevalEcurie c)
        {
            // Returns early until ConstruireEcurie has built the shoeing widgets.
            if (_ferrureTitre == null) return;
            // Shoeing is shown only before a race, once a terrain has been drawn (index 0 or
            // above), and for an actual horse.
            bool voir = _avantCourse && _terrainAttendu >= 0 && c != null;
            _ferrureTitre.gameObject.SetActive(voir);
            _ferrureConseil.gameObject.SetActive(voir);
            foreach (GameObject go in _boutonsFerrure)
                if (go != null && go.activeSelf != voir) go.SetActive(voir);
            _ferrureMontree = voir;
            // Called before the early return, so the sheet is also re-laid out when the shoeing
            // area hides.
            PlacerFiche(); // les boutons de ferrure appartiennent à la fiche : ils s'y logent quand c'est nécessaire
            if (!voir) return;
            // Sur téléphone, un titre plus court
            _ferrureTitre.text = Ecran.Tactile
                ? "TERRAIN " + Ferrures.NomsTerrain[_terrainAttendu].ToUpperInvariant() + "  ·  PIEDS " + (int)c.Pieds
                : "FERRURE  ·  TERRAIN " + Ferrures.NomsTerrain[_terrainAttendu].ToUpperInvariant() + "  ·  PIEDS DU CHEVAL " + (int)c.Pieds + " / 100";
            for (int i = 0; i < _boutonsFerrure.Length; i++)
                Basculer(_boutonsFerrure[i], FerrureChoisie == i, Ferrures.Boutons[i], true);
            // deferreSuite is passed to the advice only for option 3. Every other option passes 0.
            int suite = FerrureChoisie == 3 ? Carriere.Donnees.deferreSuite : 0;
            _ferrureConseil.text = Ferrures.Conseil(FerrureChoisie, c.Pieds, _terrainAttendu, suite);
        }
    }
}
