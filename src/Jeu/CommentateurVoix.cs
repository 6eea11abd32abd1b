/*
 * Turns each sentence of the written race commentary into a sequence of recorded clips and plays
 * those clips back-to-back on one 2D AudioSource, while lowering other game sounds. A single
 * lazily created instance is shared by all callers. The key-to-files index and the loaded clips
 * are static, so they survive when that instance is recreated. `Parler`/`Depart` build a phrase of
 * file names from the index, `Charger` queues those files, and `SuivreChargements` loads them one
 * at a time from Resources or the site. `Update` then fades, paces and plays them. `Preparer` only
 * finds keys once the index has been read, so it queues nothing while a web index is still
 * downloading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Networking;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La voix du commentateur. Chaque phrase du commentaire écrit (son format ne
    /// change pas) est traduite en clips enregistrés. Ces clips sont tirés au hasard
    /// parmi les variantes et lus à la suite.
    /// </summary>
    public sealed class CommentateurVoix : MonoBehaviour
    {
        /// <summary>
        /// Fait dire au commentateur sa phrase de départ. Elle est urgente et
        /// coupe ce qui se disait.
        /// </summary>
        public static void Depart()
        {
            // Below 0.001 the voice counts as muted: no instance is created and nothing is loaded.
            if (Volume <= 0.001f) return;
            var voix = Instance();
            var phrase = new List<string>();
            voix.Ajouter(phrase, "depart");
            // Urgent means the queued clips, the current clip and any pending phrase are dropped
            // so the start is heard at once.
            voix.Programmer(phrase, urgent: true);
        }

        public const string CleVolume = "reglages.volumeVoix";
        /// <summary>
        /// Prefix used for both the bundled index and the clips under Resources; web loads use
        /// `_baseWeb` instead.
        /// </summary>
        const string Dossier = "VoixPro/";

        static CommentateurVoix _instance;
        /// <summary>
        /// A negative value means PlayerPrefs has not been read yet; the `Volume` getter fills it
        /// on first access.
        /// </summary>
        static float _volume = -1f;
        /// <summary>
        /// When this is non-null, `SuivreChargements` downloads clips from the site instead of
        /// loading them from Resources.
        /// </summary>
        static string _baseWeb;                                        // dossier voix/ du site, quand l'index en vient
        /// <summary>
        /// Static, so an instance created later skips reloading an index that is already filled.
        /// </summary>
        static bool _indexCharge;

        /// <summary>
        /// These types mirror the JSON shape that JsonUtility reads: an array of entries, each
        /// pairing a key with its recorded variant files.
        /// </summary>
        [Serializable] class Index { public Entree[] entrees; }
        [Serializable] class Entree { public string cle; public string[] fichiers; }
        /// <summary>
        /// Keys are either fixed names such as "train" or "tournure:Name" / "tournure:#Number" for
        /// horse-specific lines.
        /// </summary>
        static readonly Dictionary<string, string[]> _index = new Dictionary<string, string[]>();
        /// <summary>
        /// A null value marks a file whose load failed; its presence alone stops further requests
        /// for that file.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// `SuivreChargements` starts a new load only while this set is empty.
        /// </summary>
        readonly HashSet<string> _enChargement = new HashSet<string>();
        readonly Queue<string> _file = new Queue<string>();
        readonly Queue<string> _aCharger = new Queue<string>();          // clips à charger, un à la fois
        /// <summary>
        /// Entries are never removed, so `Charger` queues each file at most once per instance, even
        /// though `Update` calls it every frame while waiting.
        /// </summary>
        readonly HashSet<string> _demandees = new HashSet<string>();
        List<string> _enAttente;        // phrase retenue pendant qu'une autre se dit
        /// <summary>
        /// Taken from `Time.unscaledTime` when a phrase is held back; used for the 4 s staleness
        /// check.
        /// </summary>
        float _attenteDepuis;
        /// <summary>
        /// Seconds still to wait before the next clip may start, counted down in `Update`.
        /// </summary>
        float _pause;
        /// <summary>
        /// Accumulates the time spent waiting on the clip at the head of the queue, and resets when
        /// that clip plays or is skipped.
        /// </summary>
        float _attenteClip;
        AudioSource _source;

        // Les regex traduisent les phrases EXISTANTES : le format du commentateur
        // ne change pas, c'est cette classe qui le parle.
        static readonly Regex PhotoFinish = new Regex(@"^Photo-finish ! (\d+) (.+?) devance (\d+) (.+?) d'un rien\.");
        /// <summary>
        /// In the two-horse patterns, groups 1–2 are the first horse's number and name and groups
        /// 3–4 the second's; `Phrase` reads the name from the group after the number.
        /// </summary>
        static readonly Regex EmporteDevant = new Regex(@"^(\d+) (.+?) l'emporte devant (\d+) (.+?) !");
        static readonly Regex Emporte = new Regex(@"^(\d+) (.+?) l'emporte !");
        /// <summary>
        /// The three patterns above have no end anchor, so extra text after the matched part is
        /// tolerated; these and the ones below must match the whole sentence.
        /// </summary>
        static readonly Regex Faute = new Regex(@"^(\d+) (.+?) se met à la faute !$");
        static readonly Regex Mene = new Regex(@"^(\d+) (.+?) mène le peloton\.$");
        static readonly Regex PrendTete = new Regex(@"^(\d+) (.+?) prend la tête\.$");
        static readonly Regex AttaqueExterieur = new Regex(@"^(\d+) (.+?) attaque par l'extérieur !$");
        static readonly Regex Attaque = new Regex(@"^(\d+) (.+?) lance son attaque !$");
        static readonly Regex MiCourseDevant = new Regex(@"^Mi-course : (\d+) (.+?) mène devant (\d+) (.+?)\.$");
        static readonly Regex MiCourse = new Regex(@"^Mi-course : (\d+) (.+?) mène\.$");
        static readonly Regex Mille = new Regex(@"^Plus que 1 000 mètres, (\d+) (.+?) toujours en tête\.$");
        /// <summary>
        /// Group 3 is the lead in metres: `Dire` picks "avance-court" below 26, so 18 m gives the
        /// short variant and 30 m the long one.
        /// </summary>
        static readonly Regex CinqCentsAvance = new Regex(@"^Plus que 500 mètres ! (\d+) (.+?) a (\d+) mètres d'avance\.$");
        static readonly Regex CinqCentsPeloton = new Regex(@"^Plus que 500 mètres ! (\d+) (.+?) résiste, le peloton revient !$");
        static readonly Regex CinqCentsRevient = new Regex(@"^Plus que 500 mètres ! (\d+) (.+?) résiste, (\d+) (.+?) revient !$");
        static readonly Regex MeneToujours = new Regex(@"^(\d+) (.+?) mène toujours\.$");
        static readonly Regex RemonteExt = new Regex(@"^(\d+) (.+?) remonte par l'extérieur !$");
        static readonly Regex BienPlace = new Regex(@"^(\d+) (.+?) est bien placé, à l'abri\.$");
        static readonly Regex Epaisseur = new Regex(@"^(\d+) (.+?) tourne en épaisseur, sans abri\.$");
        static readonly Regex QuinzeCents = new Regex(@"^Plus que 1 500 mètres, (\d+) (.+?) en tête\.$");
        static readonly Regex LigneDroite = new Regex(@"^Dernière ligne droite, (\d+) (.+?) en tête !$");
        static readonly Regex TientBon = new Regex(@"^(\d+) (.+?) tient bon !$");
        static readonly Regex Disqualifie = new Regex(@"^(\d+) (.+?) est disqualifié\.$");

        /// <summary>Tournures qui se disent avec le nom ou le numéro d'un cheval.</summary>
        static readonly string[] Tournures =
        {
            "faute", "mene", "prend-tete", "attaque-ext", "attaque", "mille",
            "avance-court", "avance-long", "peloton", "resiste", "revient",
            "mi-seul", "mi-course", "photo-finish", "emporte", "deuxieme",
            "mene-toujours", "remonte", "abri", "epaisseur", "quinze-cents",
            "ligne-droite", "disqualifie", "tient-bon",
        };

        /// <summary>Facteur des autres sons : il descend vers 0,5 pendant que le
        /// commentateur parle et remonte à 1 au silence.</summary>
        public static float AttenuationSons { get; private set; } = 1f;

        /// <summary>
        /// Fade length in seconds at each end of a clip.
        /// </summary>
        const float Fondu = 0.08f;

        public static float Volume
        {
            get
            {
                // Read lazily, defaulting to full volume when no setting was saved.
                if (_volume < 0f) _volume = PlayerPrefs.GetFloat(CleVolume, 1f);
                return _volume;
            }
            set
            {
                // Clamped to 0..1 and saved at once, so the setting persists without a separate
                // save step.
                _volume = Mathf.Clamp01(value);
                PlayerPrefs.SetFloat(CleVolume, _volume);
                PlayerPrefs.Save();
            }
        }

        public static void Parler(string texte)
        {
            // Empty text and muted volume return before any instance is created.
            if (string.IsNullOrEmpty(texte) || Volume <= 0.001f) return;
            Instance().Dire(texte);
        }

        static CommentateurVoix Instance()
        {
            // A destroyed Unity object compares equal to null, so a fresh voice object is created
            // after the previous one is destroyed.
            if (_instance == null)
                _instance = new GameObject("Commentateur (voix)").AddComponent<CommentateurVoix>();
            return _instance;
        }

        /// <summary>
        /// Met en chargement les clips fixes de la course et ceux des tournures
        /// de chaque partant.
        /// </summary>
        public static void Preparer(IList<Coureur> coureurs)
        {
            // Outside play mode or with no runners nothing is prepared; keys missing from the
            // index are skipped silently.
            if (!Application.isPlaying || coureurs == null) return;
            var voix = Instance();

            var fixes = new[]
            {
                "depart", "train", "etire", "groupe", "public", "coude", "cent", "descente", "montee",
                // les annonces de terrain
                "terrain-bon", "terrain-souple", "terrain-lourd", "terrain-collant",
            };
            foreach (var cle in fixes)
                if (_index.TryGetValue(cle, out var fs)) foreach (var f in fs) voix.Charger(f);
            // The `||` short-circuits: the number key is tried only when the horse's name has no
            // entry, matching the fallback order used in `Phrase`.
            foreach (var c in coureurs)
                foreach (var tournure in Tournures)
                    if (_index.TryGetValue(tournure + ":" + c.Nom, out var fs) ||
                        _index.TryGetValue(tournure + ":#" + c.Numero, out fs))
                        foreach (var f in fs) voix.Charger(f);
        }

        void Awake()
        {
            // A non-spatial source at the highest priority, so the voice plays at the same level
            // wherever the listener is.
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.priority = 0;                 // priorité maximale
            gameObject.AddComponent<GainVoix>();

            // The index is static and read only once; the AudioSource setup above still runs for
            // each new instance.
            if (_indexCharge) return;
            var local = Resources.Load<TextAsset>(Dossier + "index");
            // A bundled index takes precedence; the site is queried only when none is packaged.
            if (local != null) { LireIndex(local.text); return; }
            StartCoroutine(ChargerIndexDuSite());
        }

        static void LireIndex(string json)
        {
            // A later entry with the same key overwrites an earlier one.
            var i = JsonUtility.FromJson<Index>(json);
            foreach (var e in i.entrees) _index[e.cle] = e.fichiers;
            _indexCharge = true;
        }

        IEnumerator ChargerIndexDuSite()
        {
            string baseWeb;
            // The voice folder is resolved relative to the page address; outside a web page that
            // address is not a valid absolute URI, the constructor throws, and the coroutine ends.
            try { baseWeb = new Uri(new Uri(Application.absoluteURL), "voix/").ToString(); }
            catch (Exception) { yield break; }                 // pas une page web : on reste muet
            using (var demande = UnityWebRequest.Get(baseWeb + "index.json"))
            {
                yield return demande.SendWebRequest();
                // On failure `_baseWeb` stays null and the index stays empty, so every later
                // `Ajouter` finds nothing and the voice stays silent.
                if (demande.result != UnityWebRequest.Result.Success) yield break;
                // Set before the index is read, so every load queued from then on goes to the site
                // rather than to Resources.
                _baseWeb = baseWeb;
                LireIndex(demande.downloadHandler.text);
            }
            // le départ doit être prêt dès le début de la course
            if (_index.TryGetValue("depart", out var fichiers))
                foreach (var f in fichiers) Charger(f);
        }

        void OnDestroy()
        {
            // Only the registered instance clears the shared reference and restores other sounds,
            // so they are not left lowered once the voice is gone.
            if (_instance == this) { _instance = null; AttenuationSons = 1f; }
        }

        /// <summary>
        /// Text that matches no pattern or literal leaves the phrase empty, and `Programmer` then
        /// ignores it.
        /// </summary>
        void Dire(string texte)
        {
            var phrase = new List<string>();
            bool urgent = false;
            Match m;
            // dans l'ordre : la variante la plus PRÉCISE d'abord ("l'emporte" est un
            // préfixe de "l'emporte devant")
            if ((m = PhotoFinish.Match(texte)).Success) { urgent = true; Phrase(phrase, "photo-finish", m, 1); Phrase(phrase, "deuxieme", m, 3); }
            else if ((m = EmporteDevant.Match(texte)).Success) { urgent = true; Phrase(phrase, "emporte", m, 1); Phrase(phrase, "deuxieme", m, 3); }
            else if ((m = Emporte.Match(texte)).Success) { urgent = true; Phrase(phrase, "emporte", m, 1); }
            else if ((m = Faute.Match(texte)).Success) Phrase(phrase, "faute", m, 1);
            else if ((m = Mene.Match(texte)).Success) Phrase(phrase, "mene", m, 1);
            else if ((m = PrendTete.Match(texte)).Success) Phrase(phrase, "prend-tete", m, 1);
            else if ((m = AttaqueExterieur.Match(texte)).Success) Phrase(phrase, "attaque-ext", m, 1);
            else if ((m = Attaque.Match(texte)).Success) Phrase(phrase, "attaque", m, 1);
            else if ((m = MiCourseDevant.Match(texte)).Success) { Phrase(phrase, "mi-course", m, 1); Phrase(phrase, "deuxieme", m, 3); }
            else if ((m = MiCourse.Match(texte)).Success) Phrase(phrase, "mi-seul", m, 1);
            else if ((m = Mille.Match(texte)).Success) Phrase(phrase, "mille", m, 1);
            else if ((m = CinqCentsAvance.Match(texte)).Success) Phrase(phrase, int.Parse(m.Groups[3].Value) < 26 ? "avance-court" : "avance-long", m, 1);
            else if ((m = CinqCentsPeloton.Match(texte)).Success) Phrase(phrase, "peloton", m, 1);
            else if ((m = CinqCentsRevient.Match(texte)).Success) { Phrase(phrase, "resiste", m, 1); Phrase(phrase, "revient", m, 3); }
            else if ((m = MeneToujours.Match(texte)).Success) Phrase(phrase, "mene-toujours", m, 1);
            else if ((m = RemonteExt.Match(texte)).Success) Phrase(phrase, "remonte", m, 1);
            else if ((m = BienPlace.Match(texte)).Success) Phrase(phrase, "abri", m, 1);
            else if ((m = Epaisseur.Match(texte)).Success) Phrase(phrase, "epaisseur", m, 1);
            else if ((m = QuinzeCents.Match(texte)).Success) Phrase(phrase, "quinze-cents", m, 1);
            else if ((m = LigneDroite.Match(texte)).Success) Phrase(phrase, "ligne-droite", m, 1);
            else if ((m = Disqualifie.Match(texte)).Success) Phrase(phrase, "disqualifie", m, 1);
            else if ((m = TientBon.Match(texte)).Success) Phrase(phrase, "tient-bon", m, 1);
            else if (texte == "Le train est soutenu !") Ajouter(phrase, "train");
            else if (texte == "Le peloton s'étire.") Ajouter(phrase, "etire");
            else if (texte == "Le peloton reste groupé.") Ajouter(phrase, "groupe");
            else if (texte == "Le public est debout !") Ajouter(phrase, "public");
            else if (texte == "Ils sont au coude à coude !") Ajouter(phrase, "coude");
            else if (texte == "Plus que cent mètres !") Ajouter(phrase, "cent");
            else if (texte.StartsWith("Ils abordent la descente")) Ajouter(phrase, "descente");
            else if (texte.StartsWith("Voici la montée")) Ajouter(phrase, "montee");
            else if (texte == LanmeRex.Simulation.Ferrures.AnnoncesTerrain[0]) Ajouter(phrase, "terrain-bon");
            else if (texte == LanmeRex.Simulation.Ferrures.AnnoncesTerrain[1]) Ajouter(phrase, "terrain-souple");
            else if (texte == LanmeRex.Simulation.Ferrures.AnnoncesTerrain[2]) Ajouter(phrase, "terrain-lourd");
            else if (texte == LanmeRex.Simulation.Ferrures.AnnoncesTerrain[3]) Ajouter(phrase, "terrain-collant");
            // Only the finish sentences (photo-finish and "l'emporte") are urgent; every other
            // phrase waits its turn.
            Programmer(phrase, urgent);
        }

        /// <summary>
        /// La tournure avec le NOM du cheval (groupe suivant) ; si aucun clip
        /// n'existe pour ce nom, la tournure avec son NUMÉRO (groupe donné).
        /// </summary>
        void Phrase(List<string> phrase, string tournure, Match m, int groupe)
        {
            // `Ajouter` signals success only by adding an item, so the count before and after
            // shows whether the name key existed.
            int lu = phrase.Count;
            // For "7 Éclair mène le peloton." this tries "mene:Éclair", and only if that adds
            // nothing falls back to "mene:#7".
            Ajouter(phrase, tournure + ":" + m.Groups[groupe + 1].Value.Trim());
            if (phrase.Count == lu)
                Ajouter(phrase, tournure + ":#" + m.Groups[groupe].Value);
        }

        void Ajouter(List<string> phrase, string cle)
        {
            // A missing key or an empty variant list adds nothing.
            if (!_index.TryGetValue(cle, out var fichiers) || fichiers.Length == 0) return;
            // The integer overload of `Random.Range` excludes its upper bound, so any index from 0
            // to Length−1 can be drawn.
            var fichier = fichiers[UnityEngine.Random.Range(0, fichiers.Length)];
            phrase.Add(fichier);
            // The file is queued for loading as soon as it is chosen, so it may arrive before its
            // turn to play.
            Charger(fichier);
        }

        void Charger(string fichier)
        {
            // Neither a loaded or failed file nor one already requested is queued again.
            if (_clips.ContainsKey(fichier) || _demandees.Contains(fichier)) return;
            _demandees.Add(fichier);
            _aCharger.Enqueue(fichier);
        }

        /// <summary>Un seul chargement à la fois : depuis les Resources, ou depuis
        /// le site quand l'index en vient. Un clip introuvable est retenu comme
        /// absent (null).</summary>
        void SuivreChargements()
        {
            // Called each frame; at most one load is in flight at any time.
            if (_enChargement.Count > 0 || _aCharger.Count == 0) return;
            var fichier = _aCharger.Dequeue();
            // A file can finish loading by another path between being queued and being taken off
            // the queue.
            if (_clips.ContainsKey(fichier)) return;
            if (_baseWeb == null)
            {
                var lecture = Resources.LoadAsync<AudioClip>(Dossier + fichier);
                _enChargement.Add(fichier);
                // The callback stores the result even when it is null, so a missing resource is
                // recorded as absent instead of being waited on again.
                lecture.completed += _ =>
                {
                    var c = lecture.asset as AudioClip;
                    // un clip arrivé déchargé resterait muet sans ce chargement explicite
                    if (c != null && c.loadState == AudioDataLoadState.Unloaded) c.LoadAudioData();
                    _clips[fichier] = c; _enChargement.Remove(fichier);
                };
            }
            else
            {
                _enChargement.Add(fichier);
                StartCoroutine(ChargerDuSite(fichier));
            }
        }

        IEnumerator ChargerDuSite(string fichier)
        {
            // Web clips are fetched as MP3 files named after the index entry; Resources paths
            // carry no extension.
            using (var demande = UnityWebRequestMultimedia.GetAudioClip(_baseWeb + fichier + ".mp3", AudioType.MPEG))
            {
                yield return demande.SendWebRequest();
                // A failed download is stored as null, so `Update` skips it at once instead of
                // waiting out the 2.5 s delay.
                _clips[fichier] = demande.result == UnityWebRequest.Result.Success
                    ? DownloadHandlerAudioClip.GetContent(demande) : null;
            }
            // Removed only after the result is stored, so the next load cannot start before this
            // one is recorded.
            _enChargement.Remove(fichier);
        }

        void Programmer(List<string> phrase, bool urgent)
        {
            // Empty phrases, from unmatched text or missing keys, change nothing, so they cannot
            // cut off current speech.
            if (phrase.Count == 0) return;
            if (urgent)
            {
                // Urgent speech drops everything: queued clips, the playing clip, the held phrase,
                // the pause and the clip wait.
                _file.Clear(); _source.Stop();
                _enAttente = null; _pause = 0f; _attenteClip = 0f;
            }
            // Une phrase urgente passe tout de suite ; une autre aussi si rien ne se
            // dit, sinon elle attend la fin de la phrase en cours.
            if (urgent || (_file.Count == 0 && !_source.isPlaying))
            {
                foreach (var f in phrase) _file.Enqueue(f);
            }
            else
            {
                // Only one phrase is held; a newer non-urgent phrase replaces an older one that
                // has not started.
                _enAttente = phrase;
                _attenteDepuis = Time.unscaledTime;
            }
        }

        void Update()
        {
            SuivreChargements();
            // Moving at 3 units per second, the factor goes from 1 to 0.5 in about 0.17 s.
            AttenuationSons = Mathf.MoveTowards(AttenuationSons, _source.isPlaying ? 0.5f : 1f, Time.unscaledDeltaTime * 3f);
            // Fondu d'entrée et de sortie : chaque clip monte et retombe sur
            // quelques millisecondes, sans déclic.
            float fondu = 1f;
            if (_source.isPlaying && _source.clip != null)
            {
                float restant = _source.clip.length - _source.time;
                // The two ramps multiply: with the 0.08 s fade, at 0.02 s into a clip the factor
                // is 0.25, and with 0.04 s left it is 0.5.
                fondu = Mathf.Clamp01(_source.time / Fondu) * Mathf.Clamp01(restant / Fondu);
            }
            _source.volume = Volume * fondu;
            if (_source.isPlaying) return;
            // Unscaled time keeps the pacing running even when the game's time scale is slowed or
            // stopped.
            if (_pause > 0f) { _pause -= Time.unscaledDeltaTime; return; }
            // A held phrase is released only once the current phrase has fully drained from the
            // queue.
            if (_file.Count == 0 && _enAttente != null)
            {
                // Périmée au delà de 4 s : la course est passée à autre chose.
                if (Time.unscaledTime - _attenteDepuis < 4f)
                    foreach (var f in _enAttente) _file.Enqueue(f);
                _enAttente = null;
            }
            if (_file.Count == 0) return;
            // `Peek` keeps the file at the head of the queue while it is still loading.
            var fichier = _file.Peek();
            if (!_clips.TryGetValue(fichier, out var clip))
            {
                // pas encore reçu : on l'attend 2,5 s au plus, puis on passe
                Charger(fichier);
                _attenteClip += Time.unscaledDeltaTime;
                if (_attenteClip < 2.5f) return;
                // Only this clip is skipped; the rest of the phrase keeps its order.
                _file.Dequeue(); _attenteClip = 0f;
                return;
            }
            // A null clip is an absent file and falls through to be dequeued without playing.
            if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
            {
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                // pas encore décodé : même attente de 2,5 s au plus
                _attenteClip += Time.unscaledDeltaTime;
                if (_attenteClip < 2.5f) return;
                _file.Dequeue(); _attenteClip = 0f;
                return;
            }
            _file.Dequeue();
            _attenteClip = 0f;
            // An absent clip is dropped without a pause, so the next clip is tried on the next
            // frame.
            if (clip == null) return;
            _source.clip = clip;
            _source.Play();
            // 0,03 s entre deux clips d'une même phrase, 0,3 s après la phrase
            _pause = _file.Count == 0 ? 0.3f : 0.03f;
        }
    }
}
