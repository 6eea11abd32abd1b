// Tient lieu du moteur Unity (stand-in) : les sources de son, les clips (leurs échantillons et
// leur durée), l'oreille de la scène et les clips téléchargés (aucun ne se décode). Rien ne
// sonne : une source suit la tête de lecture de son clip sur l'horloge du lecteur, et joue tant
// que le clip sonnerait encore.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] _echantillons = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _echantillons = new float[lengthSamples * channels],
            };

        /// <summary>Copie les échantillons entrelacés à partir de l'échantillon offsetSamples.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int debut = offsetSamples * channels;
            int n = System.Math.Min(data.Length, _echantillons.Length - debut);
            if (n < 0) return false;
            System.Array.Copy(data, 0, _echantillons, debut, n);
            return true;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    /// <summary>L'oreille de la scène : le volume de tout ce qui sonne.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }

        // La tête de lecture : sa position (en secondes) à l'instant _depuis de l'horloge du lecteur.
        float _position, _pitch = 1f;
        double _depuis;
        bool _enLecture;
        double _finUnCoup;

        static double Maintenant => Lecteur.Horloge;

        /// <summary>La lecture avance au rythme du pitch ; le changer reprend le calcul d'ici.</summary>
        public float pitch
        {
            get => _pitch;
            set { _position = time; _depuis = Maintenant; _pitch = value; }
        }

        /// <summary>La position de lecture dans le clip, en secondes ; en boucle, elle revient au début.</summary>
        public float time
        {
            get
            {
                float t = _position + (_enLecture ? (float)(Maintenant - _depuis) * _pitch : 0f);
                float duree = clip != null ? clip.length : 0f;
                return duree <= 0f ? 0f : loop ? Mathf.Repeat(t, duree) : Mathf.Min(t, duree);
            }
            set { _position = value; _depuis = Maintenant; }
        }

        /// <summary>Vrai tant que le clip sonnerait : en boucle, ou avant sa fin ; ou pendant un son joué d'un coup.</summary>
        public bool isPlaying
        {
            get
            {
                if (Maintenant < _finUnCoup) return true;
                if (!_enLecture || clip == null || clip.length <= 0f) return false;
                return loop || _position + (Maintenant - _depuis) * _pitch < clip.length;
            }
        }

        /// <summary>Lit le clip depuis le début.</summary>
        public void Play()
        {
            _position = 0f;
            _depuis = Maintenant;
            _enLecture = true;
        }

        public void Stop()
        {
            _enLecture = false;
            _position = 0f;
            _finUnCoup = 0;
        }

        public void Pause()
        {
            _position = time;
            _enLecture = false;
        }

        public void UnPause()
        {
            _depuis = Maintenant;
            _enLecture = true;
        }

        /// <summary>Un son par-dessus le clip : la source sonne jusqu'à la fin du plus long.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || _pitch <= 0f) return;
            _finUnCoup = System.Math.Max(_finUnCoup, Maintenant + clip.length / _pitch);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        /// <summary>Une requête GET dont la réponse se lit comme un clip.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>Aucun clip : le stand-in ne décode pas l'audio téléchargé.</summary>
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }
}
