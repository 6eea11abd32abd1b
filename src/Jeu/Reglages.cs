using System.Collections.Generic;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// Réglages du joueur, retenus d'une partie à l'autre dans PlayerPrefs.
    ///
    /// Le Volume général passe par AudioListener — il atteint donc tout ce qui
    /// sonne.
    public static class Reglages
    {
        const string CleVolume = "reglages.volume";          // volume général
        const string CleSons = "reglages.volumeSons";        // musique + bruits
        const string CleEcrits = "reglages.commentairesEcrits";
        const string CleQualite = "reglages.qualite";
        const string CleCamera = "reglages.camera";
        const string CleVibrations = "reglages.vibrations";
        const string CleLuminosite = "reglages.luminosite";
        const string CleRadar = "reglages.radar2";
        const string CleMusique = "reglages.musique";
        const string CleAssistee = "reglages.conduiteAssistee";
        const string CleGaucher = "reglages.gaucher";
        const string CleTailleCommandes = "reglages.tailleCommandes";
        const string CleImages = "reglages.images";
        const string CleAffichageSimple = "reglages.affichageSimple";

        const string CleChat = "reglages.chat";
        const string CleMasques = "reglages.joueursMasques";
        const string CleConditions = "reglages.conditions";

        /// Version des conditions qu'on accepte. On redemande quand elles
        /// changent de sens, pas quand on corrige une virgule.
        public const int VersionConditions = 1;

        /// Pseudos des pairs masqués sur ce poste. Le réglage reste local.
        static HashSet<string> _masques;

        /// <summary>
        /// A negative value means "not read yet". Setters clamp to non-negative ranges, so a stored
        /// value never looks unread.
        /// </summary>
        static float _volume = -1f;
        static float _sons = -1f;
        static int _ecrits = -1;
        /// <summary>
        /// This uses -2 instead of -1 because -1 is the valid AUTO value.
        /// </summary>
        static int _qualite = -2; // -2 = pas encore lu, -1 = AUTO, 0..3 = du plus riche au plancher (QualiteAdaptative)
        static int _camera = -1;
        static int _vibrations = -1;
        static int _luminosite = -1;
        static int _radar = -1;
        static float _musique = -1f;
        static int _assistee = -1; // -1 = pas encore lu
        static int _gaucher = -1; // -1 = pas encore lu
        static int _tailleCommandes = -1; // -1 = pas encore lu
        static int _images = -1; // -1 = pas encore lu
        static int _affichageSimple = -1; // -1 = pas encore lu

        static int _chat = -1; // -1 = pas encore lu

        /// Volume général : tout ce qui sonne.
        public static float VolumeGeneral
        {
            get { if (_volume < 0f) _volume = PlayerPrefs.GetFloat(CleVolume, 1f); return _volume; }
            // The setter applies the volume to AudioListener immediately, as well as saving it.
            set { _volume = Mathf.Clamp01(value); PlayerPrefs.SetFloat(CleVolume, _volume); PlayerPrefs.Save(); AudioListener.volume = _volume; }
        }

        /// Volume de la musique et des bruits d'ambiance — pas des voix.
        public static float VolumeSons
        {
            get { if (_sons < 0f) _sons = PlayerPrefs.GetFloat(CleSons, 1f); return _sons; }
            set { _sons = Mathf.Clamp01(value); PlayerPrefs.SetFloat(CleSons, _sons); PlayerPrefs.Save(); }
        }

        /// Porté par le CommentateurVoix, pas par AudioListener.
        public static float VolumeVoix
        {
            get { return CommentateurVoix.Volume; }
            set { CommentateurVoix.Volume = value; }
        }
        /// Sous-titres & bulles texte. Vrai par défaut.
        public static bool CommentairesEcrits
        {
            get { if (_ecrits < 0) _ecrits = PlayerPrefs.GetInt(CleEcrits, 1); return _ecrits != 0; }
            set { _ecrits = value ? 1 : 0; PlayerPrefs.SetInt(CleEcrits, _ecrits); PlayerPrefs.Save(); }
        }

        /// Qualité visuelle des courses. -1 AUTO, sinon l'index d'un niveau (0..3).
        public static int Qualite
        {
            get { if (_qualite < -1) _qualite = PlayerPrefs.GetInt(CleQualite, -1); return _qualite; }
            // Any quality change resets the adaptive quality so it starts again from the new
            // choice.
            set { _qualite = Mathf.Clamp(value, -1, QualiteAdaptative.NiveauMax); PlayerPrefs.SetInt(CleQualite, _qualite); PlayerPrefs.Save(); QualiteAdaptative.Reinitialiser(); }
        }

        /// Caméra au départ d'une course, de 0 à 10 (9 par défaut).
        public static int CameraDepart
        {
            get { if (_camera < 0) _camera = PlayerPrefs.GetInt(CleCamera, 9); return _camera; }
            set { _camera = Mathf.Clamp(value, 0, 10); PlayerPrefs.SetInt(CleCamera, _camera); PlayerPrefs.Save(); }
        }

        /// Niveau de luminosité, de 0 à 2 (1 par défaut), appliqué aussitôt par
        /// Luminosite.
        public static int NiveauLuminosite
        {
            get { if (_luminosite < 0) _luminosite = PlayerPrefs.GetInt(CleLuminosite, 1); return _luminosite; }
            set { _luminosite = Mathf.Clamp(value, 0, 2); PlayerPrefs.SetInt(CleLuminosite, _luminosite); PlayerPrefs.Save(); Luminosite.Appliquer(); }
        }

        /// Aides radar en course. Vrai par défaut.
        public static bool Radar
        {
            get { if (_radar < 0) _radar = PlayerPrefs.GetInt(CleRadar, 1); return _radar != 0; }
            set { _radar = value ? 1 : 0; PlayerPrefs.SetInt(CleRadar, _radar); PlayerPrefs.Save(); }
        }

        /// Volume de la musique. Distinct de VolumeSons.
        public static float VolumeMusique
        {
            get { if (_musique < 0f) _musique = PlayerPrefs.GetFloat(CleMusique, 0.4f); return _musique; }
            set { _musique = Mathf.Clamp01(value); PlayerPrefs.SetFloat(CleMusique, _musique); PlayerPrefs.Save(); }
        }

        /// Mode conducteur. Faux par défaut.
        public static bool ConduiteAssistee
        {
            get { if (_assistee < 0) _assistee = PlayerPrefs.GetInt(CleAssistee, 0); return _assistee != 0; }
            set { _assistee = value ? 1 : 0; PlayerPrefs.SetInt(CleAssistee, _assistee); PlayerPrefs.Save(); }
        }

        /// Commandes inversées gauche↔droite, pour les joueurs qui tiennent le
        /// téléphone de l'autre côté. Faux par défaut.
        public static bool Gaucher
        {
            get { if (_gaucher < 0) _gaucher = PlayerPrefs.GetInt(CleGaucher, 0); return _gaucher != 0; }
            set { _gaucher = value ? 1 : 0; PlayerPrefs.SetInt(CleGaucher, _gaucher); PlayerPrefs.Save(); }
        }

        /// Taille des commandes d'écran, de 0 à 2 (1 par défaut), soit
        /// ×0.84/×1/×1.18.
        public static int TailleCommandes
        {
            // The value is clamped on read as well, in case the stored value is out of range.
            get { if (_tailleCommandes < 0) _tailleCommandes = PlayerPrefs.GetInt(CleTailleCommandes, 1); return Mathf.Clamp(_tailleCommandes, 0, 2); }
            set { _tailleCommandes = Mathf.Clamp(value, 0, 2); PlayerPrefs.SetInt(CleTailleCommandes, _tailleCommandes); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// Maps 0/1/2 to ×0.84/×1/×1.18. Any other value falls back to ×1.
        /// </summary>
        public static float EchelleCommandes => TailleCommandes switch { 0 => 0.84f, 2 => 1.18f, _ => 1f };

        /// Images par seconde 30 / 60 (60 par défaut), pour les joueurs sur
        /// batterie.
        public static int ImagesParSeconde
        {
            // Any stored value other than 30 reads as 60.
            get { if (_images < 0) _images = PlayerPrefs.GetInt(CleImages, 60); return _images == 30 ? 30 : 60; }
            set { _images = value == 30 ? 30 : 60; PlayerPrefs.SetInt(CleImages, _images); PlayerPrefs.Save(); AppliquerImages(); }
        }

        static bool _enCourse;

        /// Vrai pendant une course : seul moment où 60 images par seconde sont
        /// permises et où l'écran reste allumé.
        public static bool EnCourse
        {
            get { return _enCourse; }
            // Frame rate and sleep are reapplied only when the state really changes.
            set { if (_enCourse == value) return; _enCourse = value; AppliquerImages(); }
        }

        public static void AppliquerImages()
        {
            // This has no effect off mobile, so desktop frame-rate settings are left untouched.
            if (!Application.isMobilePlatform) return;
            // Unity reports -1 when the battery level is unknown, so that case never counts as
            // low. Below 20% and not charging counts as low.
            bool batterieFaible = SystemInfo.batteryLevel >= 0f && SystemInfo.batteryLevel < 0.2f
                && SystemInfo.batteryStatus != BatteryStatus.Charging;
            // 60 fps only when the setting is 60, the battery isn't low, and a race is running;
            // everything else gets 30.
            Application.targetFrameRate = ImagesParSeconde == 30 || batterieFaible || !EnCourse ? 30 : 60;
            Screen.sleepTimeout = EnCourse ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;
        }

        /// Affichage simple. Vrai par défaut sur écran tactile.
        public static bool AffichageSimple
        {
            // The default follows Ecran.Tactile at first read and is then cached for the session.
            get { if (_affichageSimple < 0) _affichageSimple = PlayerPrefs.GetInt(CleAffichageSimple, Ecran.Tactile ? 1 : 0); return _affichageSimple != 0; }
            set { _affichageSimple = value ? 1 : 0; PlayerPrefs.SetInt(CleAffichageSimple, _affichageSimple); PlayerPrefs.Save(); }
        }

        /// Chat de course. Vrai par défaut.
        public static bool ChatActif
        {
            get { if (_chat < 0) _chat = PlayerPrefs.GetInt(CleChat, 1); return _chat != 0; }
            set { _chat = value ? 1 : 0; PlayerPrefs.SetInt(CleChat, _chat); PlayerPrefs.Save(); }
        }

        /// Les pseudos masqués, séparés par des sauts de ligne, sans distinction
        /// de casse.
        static HashSet<string> Masques
        {
            get
            {
                if (_masques != null) return _masques;
                _masques = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Empty lines, including the result of an empty stored string, are dropped.
                foreach (string p in PlayerPrefs.GetString(CleMasques, "").Split('\n'))
                    if (p.Length > 0) _masques.Add(p);
                return _masques;
            }
        }

        public static int NombreMasques => Masques.Count;
        public static bool EstMasque(string pseudo) => !string.IsNullOrEmpty(pseudo) && Masques.Contains(pseudo);
        public static void Masquer(string pseudo)
        {
            // An empty name or one already hidden (ignoring case) saves nothing.
            if (string.IsNullOrEmpty(pseudo) || !Masques.Add(pseudo)) return;
            EnregistrerMasques();
        }
        public static void ToutReafficher() { Masques.Clear(); EnregistrerMasques(); }
        static void EnregistrerMasques()
        {
            // Stored as one newline-separated string, the format Masques reads back.
            PlayerPrefs.SetString(CleMasques, string.Join("\n", new System.Collections.Generic.List<string>(Masques).ToArray()));
            PlayerPrefs.Save();
        }

        /// Conditions acceptées. Le stockage porte un numéro de version plutôt
        /// qu'un oui/non, pour pouvoir redemander quand elles changent.
        public static bool ConditionsAcceptees
        {
            // Any stored version below VersionConditions counts as not accepted, so raising the
            // constant asks again.
            get => PlayerPrefs.GetInt(CleConditions, 0) >= VersionConditions;
            // Setting false stores 0, which can never satisfy the check.
            set { PlayerPrefs.SetInt(CleConditions, value ? VersionConditions : 0); PlayerPrefs.Save(); }
        }

        /// Vibrations haptiques. Vrai par défaut.
        public static bool Vibrations
        {
            get { if (_vibrations < 0) _vibrations = PlayerPrefs.GetInt(CleVibrations, 1); return _vibrations != 0; }
            set { _vibrations = value ? 1 : 0; PlayerPrefs.SetInt(CleVibrations, _vibrations); PlayerPrefs.Save(); }
        }

        /// Les réglages tels que l'écran des paramètres les montre, un index par choix
        /// dans l'ordre de ses boutons ; Enregistrer n'écrit que ce qui a changé.
        public sealed class Instantane
        {
            public float VolumeGeneral, VolumeVoix, VolumeEffets, VolumeMusique;
            public int ProfilQualite, Luminosite, VueDepart, CommentairesEcrits, AffichageCourse,
                Assistance, Manchot, TailleCommandes, ImagesParSeconde, Vibrations;

            Instantane Avec(System.Action<Instantane> changement) { var r = (Instantane)MemberwiseClone(); changement(r); return r; }
            public Instantane AvecVolume(int canal, float v) => Avec(r =>
            {
                if (canal == 0) r.VolumeGeneral = v; else if (canal == 1) r.VolumeVoix = v;
                else if (canal == 2) r.VolumeEffets = v; else r.VolumeMusique = v;
            });
            public Instantane AvecProfil(int i) => Avec(r => r.ProfilQualite = i);
            public Instantane AvecLuminosite(int i) => Avec(r => r.Luminosite = i);
            public Instantane AvecCameraDepart(int vue) => Avec(r => r.VueDepart = vue);
            public Instantane AvecCommentaires(int i) => Avec(r => r.CommentairesEcrits = i);
            public Instantane AvecAffichage(int i) => Avec(r => r.AffichageCourse = i);
            public Instantane AvecAssistance(int i) => Avec(r => r.Assistance = i);
            public Instantane AvecManchot(int i) => Avec(r => r.Manchot = i);
            public Instantane AvecTailleCommandes(int i) => Avec(r => r.TailleCommandes = i);
            public Instantane AvecImages(int i) => Avec(r => r.ImagesParSeconde = i);
            public Instantane AvecVibrations(int i) => Avec(r => r.Vibrations = i);
        }

        // QUALITÉ DE L'IMAGE : AUTO, puis BASSE (le plancher, 3) … MAX (le plus riche, 0).
        public static Instantane Actuels => new Instantane
        {
            VolumeGeneral = VolumeGeneral, VolumeVoix = VolumeVoix, VolumeEffets = VolumeSons, VolumeMusique = VolumeMusique,
            ProfilQualite = Qualite < 0 ? 0 : QualiteAdaptative.NiveauMax + 1 - Qualite,
            Luminosite = NiveauLuminosite, VueDepart = CameraDepart,
            CommentairesEcrits = CommentairesEcrits ? 0 : 1, AffichageCourse = AffichageSimple ? 0 : 1,
            Assistance = ConduiteAssistee ? 1 : 0, Manchot = Gaucher ? 1 : 0, TailleCommandes = TailleCommandes,
            ImagesParSeconde = ImagesParSeconde == 60 ? 0 : 1, Vibrations = Vibrations ? 0 : 1,
        };

        public static void Enregistrer(Instantane r)
        {
            Instantane a = Actuels;
            if (r.VolumeGeneral != a.VolumeGeneral) VolumeGeneral = r.VolumeGeneral;
            if (r.VolumeVoix != a.VolumeVoix) VolumeVoix = r.VolumeVoix;
            if (r.VolumeEffets != a.VolumeEffets) VolumeSons = r.VolumeEffets;
            if (r.VolumeMusique != a.VolumeMusique) VolumeMusique = r.VolumeMusique;
            if (r.ProfilQualite != a.ProfilQualite) Qualite = r.ProfilQualite == 0 ? -1 : QualiteAdaptative.NiveauMax + 1 - r.ProfilQualite;
            if (r.Luminosite != a.Luminosite) NiveauLuminosite = r.Luminosite;
            if (r.VueDepart != a.VueDepart) CameraDepart = r.VueDepart;
            if (r.CommentairesEcrits != a.CommentairesEcrits) CommentairesEcrits = r.CommentairesEcrits == 0;
            if (r.AffichageCourse != a.AffichageCourse) AffichageSimple = r.AffichageCourse == 0;
            if (r.Assistance != a.Assistance) ConduiteAssistee = r.Assistance == 1;
            if (r.Manchot != a.Manchot) Gaucher = r.Manchot == 1;
            if (r.TailleCommandes != a.TailleCommandes) TailleCommandes = r.TailleCommandes;
            if (r.ImagesParSeconde != a.ImagesParSeconde) ImagesParSeconde = r.ImagesParSeconde == 0 ? 60 : 30;
            if (r.Vibrations != a.Vibrations) Vibrations = r.Vibrations == 0;
        }

        // Au lancement : volume général, et images par seconde sur mobile.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AuDemarrage()
        {
            // Applies the saved volume at startup, because the setter is what normally pushes it
            // to AudioListener.
            AudioListener.volume = VolumeGeneral;
            if (Application.isMobilePlatform) AppliquerImages();
        }
    }
}
