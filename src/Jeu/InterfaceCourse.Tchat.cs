/*
 * Builds and refreshes part of the race HUD: a coin-gain banner, a chat with quick messages and a
 * mask-or-report panel, a camera-view button and, in compact layout, a two-tap menu button. The
 * Construire methods create the widgets and keep them in fields. The Rafraichir methods read
 * Carriere, Reglages and SessionEnLigne.Instance and set visibility, text and alpha from
 * Time.unscaledTime. Opening and closing go through OuvrirChat and FermerChat, which show or hide
 * the input, quick messages and moderation panel together. Typed and quick messages both go
 * through EnvoyerChat and then FermerChat.
 */
using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        private void ConstruirePieces(Transform racine)
        {
            RectTransform p = Panneau(racine, "Pièces gagnées", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                                      new Vector2(0f, -172f), new Vector2(560f, 56f));
            _piecesGroupe = p.gameObject.AddComponent<CanvasGroup>();
            // The banner starts invisible and never catches clicks; RafraichirPieces alone drives
            // its alpha afterwards.
            _piecesGroupe.alpha = 0f;
            _piecesGroupe.blocksRaycasts = false;
            Image piece = Boite(p, "Pièce", Color.white);
            piece.sprite = Emojis.Piece;
            piece.type = Image.Type.Simple;
            piece.raycastTarget = false;
            Placer(piece.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                   new Vector2(12f, 0f), new Vector2(40f, 40f));
            _piecesTexte = Texte(p, "", 22, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Etirer(_piecesTexte.rectTransform);
            // The 62 px left inset clears the 40 px coin icon placed 12 px from the edge, with a
            // 10 px gap before the text.
            _piecesTexte.rectTransform.offsetMin = new Vector2(62f, 0f);
            _piecesTexte.rectTransform.offsetMax = new Vector2(-12f, 0f);
        }

        private void RafraichirPieces()
        {
            if (_piecesGroupe == null) return;
            // DernierGainA serves as a change marker, so the label string is rebuilt only when a
            // new gain is recorded, not on every call.
            if (Carriere.DernierGainA != _piecesVuesA)
            {
                _piecesVuesA = Carriere.DernierGainA;
                _piecesTexte.text = "+" + Carriere.DernierGain + " PIÈCES  ·  " + Carriere.DerniereRaison
                                    + "  (" + Carriere.Donnees.pieces + ")";
            }
            // The fade-in lasts 0.2 s, then holds, then fades out over the last 0.8 s of a 5 s
            // window. At an age of 0.1 s the alpha is 0.5 × 1 = 0.5, at 1 s it is 1, and at 4.6 s
            // it is 1 × 0.4/0.8 = 0.5. A negative age or an age of 5 s or more gives 0.
            float age = Time.unscaledTime - Carriere.DernierGainA;
            _piecesGroupe.alpha = age < 0f || age >= 5f ? 0f
                : Mathf.Clamp01(age / 0.2f) * Mathf.Clamp01((5f - age) / 0.8f);
        }

        private void ConstruireChat(Transform racine)
        {
            // Construit une seule fois.
            if (_chatTexte != null) return;
            // Touch support is read once here and only picks labels and the placeholder text;
            // OuvrirChat checks it again when deciding on focus.
            bool tactile = Touchscreen.current != null;
            Image bouton = Boite(racine, "Chat", Fond);
            float chatY = _compact ? -376f : -380f;
            Placer(bouton.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-32f, chatY), new Vector2(170f, 42f));
            Etirer(Texte(bouton.transform, tactile ? "CHAT" : "CHAT  (T)", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Or).rectTransform);
            Button b = bouton.gameObject.AddComponent<Button>();
            b.targetGraphic = bouton;
            // The same button toggles, so it closes the chat when it is already open.
            b.onClick.AddListener(() => { if (_chatOuvert) FermerChat(); else OuvrirChat(); });
            _chatBouton = bouton.gameObject;

            float msgY = _compact ? -426f : -502f;
            RectTransform messages = Panneau(racine, "Messages du chat", new Vector2(1f, 1f), new Vector2(1f, 1f),
                                             new Vector2(-32f, msgY), new Vector2(520f, 184f));
            _chatGroupe = messages.gameObject.AddComponent<CanvasGroup>();
            // The message panel never blocks clicks, and its alpha is set by RafraichirChat.
            _chatGroupe.blocksRaycasts = false;
            _chatGroupe.alpha = 0f;
            _chatTexte = Texte(messages, "", 19, FontStyle.Normal, TextAnchor.LowerLeft, Encre);
            _chatTexte.horizontalOverflow = HorizontalWrapMode.Wrap;
            Etirer(_chatTexte.rectTransform);
            _chatTexte.rectTransform.offsetMin = new Vector2(16f, 10f);
            _chatTexte.rectTransform.offsetMax = new Vector2(-16f, -10f);

            // The panel is 184 px tall, so placing the input 190 px lower leaves a 6 px gap; in
            // the non-compact layout msgY is -502 and saisieY is -692.
            float saisieY = msgY - 190f;
            RectTransform saisie = Panneau(racine, "Écrire dans le chat", new Vector2(1f, 1f), new Vector2(1f, 1f),
                                           new Vector2(-32f, saisieY), new Vector2(520f, 46f));
            Text txt = Texte(saisie, "", 20, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            Etirer(txt.rectTransform);
            txt.rectTransform.offsetMin = new Vector2(RadarMarge, 0f);
            txt.rectTransform.offsetMax = new Vector2(-14f, 0f);

            _chatChamp = saisie.gameObject.AddComponent<ChampTexte>();
            _chatChamp.texte = txt;
            _chatChamp.fond = saisie.GetComponent<Image>();
            _chatChamp.LongueurMax = 100;
            _chatChamp.Indication = tactile ? "Touchez ici pour écrire" : "Votre message, Entrée pour l'envoyer";
            // Validating sends the text and then closes, which also clears the field and hides the
            // input.
            _chatChamp.AValidation = (texte) => { EnvoyerChat(texte); FermerChat(); };
            _chatSaisie = saisie.gameObject;
            // The input stays hidden until OuvrirChat shows it.
            _chatSaisie.SetActive(false);

            // Messages rapides.
            RectTransform rapides = new GameObject("Messages rapides", typeof(RectTransform)).GetComponent<RectTransform>();
            rapides.SetParent(racine, false);
            // The column is 44 px per message. Its x of -562 puts it 10 px left of the 520 px
            // message panel, whose right edge sits at -32.
            Placer(rapides, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-562f, -426f),
                   new Vector2(180f, MessagesRapides.Length * 44f));
            for (int i = 0; i < MessagesRapides.Length; i++)
            {
                // Copying into a local gives each click handler its own message.
                string message = MessagesRapides[i];
                Image boite = Boite(rapides, "Message rapide", Fond);
                Placer(boite.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                       new Vector2(0f, -i * 44f), new Vector2(180f, 38f));
                Etirer(Texte(boite.transform, message, 17, FontStyle.Bold, TextAnchor.MiddleCenter, Encre).rectTransform);
                Button bouton2 = boite.gameObject.AddComponent<Button>();
                bouton2.targetGraphic = boite;
                bouton2.onClick.AddListener(() => { EnvoyerChat(message); FermerChat(); });
            }
            _chatRapides = rapides.gameObject;
            _chatRapides.SetActive(false);

            // At -754 the panel ends 12 px left of the 180 px quick-message column that starts at
            // -562.
            RectTransform moderation = Panneau(racine, "Masquer ou signaler", new Vector2(1f, 1f), new Vector2(1f, 1f),
                                               new Vector2(-754f, -426f), new Vector2(372f, 216f));
            _moderationTitre = Texte(moderation, "MASQUER OU SIGNALER UN JOUEUR", 14, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            _moderationTitre.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_moderationTitre.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarMarge, -8f), new Vector2(346f, 30f));
            // The row count is fixed by the length of _moderationLignes. Rows sit 44 px apart
            // below the 38 px title band, and each shows a 140 px name with its two 98 px buttons.
            for (int i = 0; i < _moderationLignes.Length; i++)
            {
                // Copying the loop index gives each row's handlers their own slot number.
                int index = i;
                RectTransform ligne = new GameObject("Joueur du chat", typeof(RectTransform)).GetComponent<RectTransform>();
                ligne.SetParent(moderation, false);
                Placer(ligne, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -38f - i * 44f), new Vector2(352f, 38f));
                _moderationNoms[i] = Texte(ligne, "", 16, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
                Placer(_moderationNoms[i].rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(4f, 0f), new Vector2(140f, 38f));
                BoutonModeration(ligne, "MASQUER", new Vector2(148f, 0f), () => MasquerJoueur(index));
                BoutonModeration(ligne, "SIGNALER", new Vector2(252f, 0f), () => SignalerJoueur(index));
                _moderationLignes[i] = ligne.gameObject;
            }
            _chatModeration = moderation.gameObject;
            _chatModeration.SetActive(false);
        }

        private void BoutonModeration(RectTransform parent, string texte, Vector2 position, UnityEngine.Events.UnityAction action)
        {
            Image fond = Boite(parent, texte, Fond);
            Placer(fond.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), position, new Vector2(98f, 38f));
            Etirer(Texte(fond.transform, texte, 14, FontStyle.Bold, TextAnchor.MiddleCenter, Encre).rectTransform);
            Button bouton = fond.gameObject.AddComponent<Button>();
            bouton.targetGraphic = fond;
            bouton.onClick.AddListener(action);
        }

        /// <summary>
        /// k indexes the slots filled by RafraichirModeration, and an empty slot is ignored. After
        /// masking, the notice is shown in the panel title for 5 s.
        /// </summary>
        private void MasquerJoueur(int k)
        {
            string pseudo = _moderationPseudos[k];
            if (string.IsNullOrEmpty(pseudo)) return;
            Reglages.Masquer(pseudo);
            SessionEnLigne session = SessionEnLigne.Instance;
            if (session != null) session.AppliquerMasques();
            _moderationAvis = pseudo.ToUpperInvariant() + " MASQUÉ · RÉAFFICHER : PARAMÈTRES";
            _moderationAvisA = Time.unscaledTime;
        }

        /// <summary>
        /// Unlike masking, reporting does nothing without an online session, and no notice is
        /// shown.
        /// </summary>
        private void SignalerJoueur(int k)
        {
            string pseudo = _moderationPseudos[k];
            SessionEnLigne session = SessionEnLigne.Instance;
            if (string.IsNullOrEmpty(pseudo) || session == null) return;
            session.EnvoyerSignalement(pseudo);
            _moderationAvis = pseudo.ToUpperInvariant() + " SIGNALÉ, MERCI · VOUS POUVEZ AUSSI LE MASQUER";
            _moderationAvisA = Time.unscaledTime;
        }

        private void OuvrirChat()
        {
            // Opening is refused before the chat is built or while chat is off in the settings.
            if (_chatChamp == null || !Reglages.ChatActif) return;
            _chatOuvert = true;
            _chatSaisie.SetActive(true);
            _chatRapides.SetActive(true);
            _chatChamp.Valeur = "";
            // Focus is given only without a touchscreen, so on touch devices the player taps the
            // field to start typing.
            if (Touchscreen.current == null) _chatChamp.Activer();
        }

        /// <summary>
        /// Every widget is null-checked, so this can run before ConstruireChat. The moderation
        /// panel is hidden here as well, and RafraichirModeration keeps it hidden while _chatOuvert
        /// is false.
        /// </summary>
        private void FermerChat()
        {
            _chatOuvert = false;
            if (_chatChamp != null) { _chatChamp.Desactiver(); _chatChamp.Valeur = ""; }
            if (_chatSaisie != null) _chatSaisie.SetActive(false);
            if (_chatRapides != null) _chatRapides.SetActive(false);
            if (_chatModeration != null) _chatModeration.SetActive(false);
        }

        private static void EnvoyerChat(string texte)
        {
            SessionEnLigne session = SessionEnLigne.Instance;
            // Empty or whitespace-only text is dropped, and nothing is sent without a session.
            if (session != null && !string.IsNullOrWhiteSpace(texte)) session.EnvoyerChat(texte);
        }

        /// <summary>
        /// The slots are filled with the most recent distinct authors, newest first. Empty names,
        /// the player's own name and masked names are skipped, and duplicates are compared without
        /// case. Example with three slots, the player named C, and authors A, B, a, C from oldest
        /// to newest: C is skipped, then a and B are taken, and A matches a, so the slots become a,
        /// B, null.
        /// </summary>
        private void RafraichirModeration(SessionEnLigne session)
        {
            if (_chatModeration == null) return;
            int count = 0;
            for (int i = session.Chat.Count - 1; i >= 0 && count < _moderationPseudos.Length; i--)
            {
                string pseudo = session.Chat[i].Pseudo;
                if (string.IsNullOrEmpty(pseudo) || string.Equals(pseudo, session.Pseudo, System.StringComparison.OrdinalIgnoreCase)
                    || Reglages.EstMasque(pseudo)) continue;
                bool deja = false;
                for (int k = 0; k < count; k++)
                    if (string.Equals(_moderationPseudos[k], pseudo, System.StringComparison.OrdinalIgnoreCase)) deja = true;
                if (!deja) _moderationPseudos[count++] = pseudo;
            }
            // The leftover slots are cleared, so their rows hide and the mask and report handlers
            // ignore them.
            for (int k = count; k < _moderationPseudos.Length; k++) _moderationPseudos[k] = null;

            bool avis = (Time.unscaledTime - _moderationAvisA) < 5f;
            // The panel shows only while the chat is open, and then only when there is someone to
            // list or a notice younger than 5 s.
            bool voulu = _chatOuvert && (count > 0 || avis);
            if (_chatModeration.activeSelf != voulu) _chatModeration.SetActive(voulu);
            if (!voulu) return;
            _moderationTitre.text = avis ? _moderationAvis : "MASQUER OU SIGNALER UN JOUEUR";
            _moderationTitre.color = avis ? Or : Pale;
            for (int k = 0; k < _moderationLignes.Length; k++)
            {
                bool remplie = _moderationPseudos[k] != null;
                if (_moderationLignes[k].activeSelf != remplie) _moderationLignes[k].SetActive(remplie);
                // Angle brackets are replaced by look-alike characters so the rich-text Text
                // component does not read a name as tags.
                if (remplie) _moderationNoms[k].text = _moderationPseudos[k].Replace("<", "‹").Replace(">", "›");
            }
        }

        /// <summary>
        /// When chat is off in the settings, the button is hidden, an open chat is closed and the
        /// messages vanish. Otherwise the method refreshes moderation, rebuilds the text on a new
        /// version and then sets the panel alpha.
        /// </summary>
        private void RafraichirChat()
        {
            if (_chatTexte == null) return;
            SessionEnLigne session = SessionEnLigne.Instance;
            if (session == null) return;
            bool actif = Reglages.ChatActif;
            if (_chatBouton != null && _chatBouton.activeSelf != actif) _chatBouton.SetActive(actif);
            if (!actif)
            {
                if (_chatOuvert) FermerChat();
                _chatGroupe.alpha = 0f;
                return;
            }
            RafraichirModeration(session);
            // Le texte n'est refait que quand un message arrive, pas a chaque image.
            if (session.VersionChat != _chatVersionVue)
            {
                _chatVersionVue = session.VersionChat;
                // Parcouru du plus recent au plus ancien, chaque ligne inseree en tete : le plus recent finit en bas.
                List<string> lignes = new List<string>();
                // Chaque message compte ses lignes imprimees ; au-dela de sept, les plus anciens tombent.
                int hauteurDepensee = 0;
                for (int i = session.Chat.Count - 1; i >= 0; i--)
                {
                    LigneChat r = session.Chat[i];
                    string t = (r.Texte ?? "").Replace("<", "‹").Replace(">", "›");
                    string p = (r.Pseudo ?? "").Replace("<", "‹").Replace(">", "›");
                    // The line estimate assumes about 44 characters per printed line. The extra 3
                    // counts " : ", and 10 also covers the spectator tag. Example: an 8-letter
                    // name and a 60-letter text give 1 + 71/44 = 2 lines.
                    int hauteur = 1 + (p.Length + t.Length + (r.Spectateur ? 10 : 3)) / 44;
                    // The lignes.Count check keeps the newest message even when it alone exceeds
                    // seven lines.
                    if (hauteurDepensee + hauteur > 7 && lignes.Count > 0) break;
                    hauteurDepensee += hauteur;
                    // "pseudo : message", le pseudo en gras et en or.
                    lignes.Insert(0, "<b><color=#F2C24F>" + p + "</color></b>"
                                     + (r.Spectateur ? "<color=#F5F2E880> (spect.)</color>" : "") + " : " + t);
                }
                // Because each line was inserted at the front, the join runs from oldest to
                // newest.
                _chatTexte.text = string.Join("\n", lignes);
            }
            // Le panneau s'efface quelques secondes apres le dernier message, sauf chat ouvert.
            float age = session.Chat.Count > 0 ? session.Chat[session.Chat.Count - 1].Heure : -99f;
            float visuel = Mathf.Clamp01((RadarMarge - (Time.unscaledTime - age)) / 2f);
            // While the chat is open and has messages, the panel stays fully visible; otherwise
            // the time-based fade applies.
            _chatGroupe.alpha = _chatOuvert && session.Chat.Count > 0 ? 1f : visuel;
        }

        /// <summary>
        /// The button stays hidden until RafraichirCamera finds a camera. This method also builds
        /// the menu button in compact layout and the programme panel.
        /// </summary>
        private void ConstruireCamera(Transform racine)
        {
            // En haut a droite en compact, sinon en bas au milieu.
            _cameraFond = Boite(racine, "Caméra", Fond);
            if (_compact)
                Placer(_cameraFond.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                       new Vector2(-32f, Ecran.Portrait ? -142f : -32f), new Vector2(240f, 104f));
            else
                Placer(_cameraFond.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                       new Vector2(0f, 44f), new Vector2(360f, 50f));
            _cameraTexte = Texte(_cameraFond.transform, "CAMÉRA", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            Etirer(_cameraTexte.rectTransform);
            Button b = _cameraFond.gameObject.AddComponent<Button>();
            b.targetGraphic = _cameraFond;
            Transform filet = _cameraFond.transform.Find("Filet");
            // The animation is attached only when Boite produced a child named Filet.
            if (filet != null)
                _cameraFond.gameObject.AddComponent<AnimationBouton>().filet = filet.GetComponent<Image>();
            b.onClick.AddListener(() =>
            {
                CameraCourse cam = LaCamera();
                if (cam != null) cam.Suivante(1);
                _horloge = 1f;
            });
            _cameraFond.gameObject.SetActive(false);
            if (_compact) ConstruireBoutonMenu(racine);
            ConstruireProgramme(racine);
        }

        private void ConstruireBoutonMenu(Transform racine)
        {
            _boutonMenu = Boite(racine, "Menu", Fond);
            // In compact portrait layout the value is -254, and in every other case it is -144. In
            // portrait this leaves 8 px below the camera button, which spans -142 to -246.
            Placer(_boutonMenu.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                   new Vector2(-32f, _compact ? (Ecran.Portrait ? -254f : -144f) : -144f), new Vector2(240f, 104f));
            _boutonMenuTexte = Texte(_boutonMenu.transform, "MENU", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Pale);
            Etirer(_boutonMenuTexte.rectTransform);
            Button b = _boutonMenu.gameObject.AddComponent<Button>();
            b.targetGraphic = _boutonMenu;
            Transform filet = _boutonMenu.transform.Find("Filet");
            if (filet != null)
                _boutonMenu.gameObject.AddComponent<AnimationBouton>().filet = filet.GetComponent<Image>();
            b.onClick.AddListener(() =>
            {
                // Le premier geste demande, dans le bouton même, le second confirme.
                if (Time.unscaledTime - _menuDemandeA < 4f)
                {
                    SessionEnLigne.Fermer();
                    SuiviCarriere.RetourMenu();
                }
                else _menuDemandeA = Time.unscaledTime;
            });
        }

        private CameraCourse LaCamera()
        {
            // While no camera is known, FindFirstObjectByType scans the scene at most once per
            // second. Until a camera is found, this returns null.
            if (_cameraCourse == null && Time.unscaledTime >= _prochaineRechercheCamera)
            {
                _prochaineRechercheCamera = Time.unscaledTime + 1f;
                _cameraCourse = FindFirstObjectByType<CameraCourse>();
            }
            return _cameraCourse;
        }

        private void RafraichirCamera(Course c, bool arrivee)
        {
            if (_cameraFond == null) return;
            CameraCourse cam = LaCamera();
            // The button hides at the finish or without a camera. The menu label below is still
            // updated in both cases.
            bool montre = cam != null && !arrivee;
            if (_cameraFond.gameObject.activeSelf != montre) _cameraFond.gameObject.SetActive(montre);
            // Le bouton menu montre la demande de confirmation.
            if (_boutonMenuTexte != null)
            {
                bool confirmation = Time.unscaledTime - _menuDemandeA < 4f;
                _boutonMenuTexte.text = confirmation ? "QUITTER ?" : "MENU";
                _boutonMenuTexte.color = confirmation ? Rouge : Pale;
            }
            if (!montre) return;
            // The label and width are recomputed only when the view changes. While _vueAffichee is
            // still negative, as before any view has been shown, no flash is triggered.
            if ((int)cam.vue != _vueAffichee)
            {
                if (_vueAffichee >= 0) _cameraChangee = Time.unscaledTime;
                _vueAffichee = (int)cam.vue;
                _cameraTexte.text = "CAMÉRA · " + CameraCourse.Nom(cam.vue, c.Monte)
                                    + (Ecran.Tactile ? "" : "   (C)");
                // The camera button is resized to fit its text, and the menu button copies that
                // width so the two stay aligned.
                AjusterLargeur(_cameraFond.rectTransform, _cameraTexte, 44f, 240f);
                if (_boutonMenu != null)
                    _boutonMenu.rectTransform.sizeDelta = new Vector2(_cameraFond.rectTransform.sizeDelta.x,
                                                                      _boutonMenu.rectTransform.sizeDelta.y);
            }
            // Un eclat dore acquitte le changement de vue et s'efface en 0,9 s.
            float acquittement = Mathf.Clamp01(1f - (Time.unscaledTime - _cameraChangee) / 0.9f);
            _cameraFond.color = Color.Lerp(Fond, new Color(Or.r, Or.g, Or.b, 0.92f), acquittement);
            _cameraTexte.color = Color.Lerp(Encre, new Color(0.08f, 0.08f, 0.1f), acquittement);
        }

        /// <summary>Ouvre tout de suite le panneau du programme.</summary>
        public void OuvrirProgramme()
        {
            // Both the shown and seen flags are set, so the panel opens at once.
            _programmeMontre = true;
            _programmeVu = true;
        }
    }
}
