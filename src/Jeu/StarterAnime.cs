using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le starter de la grille, animé : il joue un cycle d'attente qui boucle,
    /// décalé d'un partant à l'autre, puis au signal le geste du lâcher, avant
    /// de revenir à l'attente. Hors Play Mode, la pose est échantillonnée à la
    /// main pour qu'on la voie dans la scène.
    /// </summary>
    public sealed class StarterAnime : MonoBehaviour
    {
        public Animator animateur;
        public AnimationClip attente;
        public AnimationClip lacher;

        private static readonly int EtatAttente = Animator.StringToHash("Attente");
        private static readonly int EtatLacher = Animator.StringToHash("Lacher");
        private float _tEdition;

        /// <param name="decalage">Position de départ dans le cycle d'attente, 0..1.</param>
        public void Initialiser(float decalage)
        {
            if (animateur == null)
            {
                return;
            }
            if (!Application.isPlaying)
            {
                // In edit mode the 0..1 offset is turned into seconds: 0.25 on a 4 s clip gives 1
                // s.
                _tEdition = Mathf.Repeat(decalage, 1f)
                    * (attente != null ? attente.length : 1f);
                PoserEnEdition(attente, _tEdition);
                return;
            }
            // The third argument is a normalised time, so the offset is passed as is.
            animateur.Play(EtatAttente, 0, Mathf.Repeat(decalage, 1f));
        }

        private float _depuisLacher;
        private bool _lache;

        /// <summary>Le signal : le starter joue le geste du lâcher.</summary>
        public void Lacher()
        {
            _lache = true;
            _depuisLacher = 0f;
            _tEdition = 0f;
            if (Application.isPlaying && animateur != null)
            {
                // A 0.15 s crossfade from the waiting pose into the release gesture.
                animateur.CrossFadeInFixedTime(EtatLacher, 0.15f);
            }
        }

        /// <summary>
        /// Le geste de l'animation : en jeu, l'Animator joue les clips lui-même
        /// (le fondu vers le lâcher a déjà été déclenché au signal) ; en
        /// édition, on pose l'état sur les courbes, sinon le starter resterait
        /// figé sur la première frame de l'attente.
        /// </summary>
        /// <param name="dt">Secondes depuis le dernier appel.</param>
        public void Animer(float dt)
        {
            if (animateur == null)
            {
                return;
            }
            _depuisLacher += dt;
            // Le geste fait (deux longueurs du clip), le starter retrouve
            // l'attente sans attendre le signal de la course suivante.
            float durLacher = lacher != null ? lacher.length * 2f : 2f;
            bool gestes = _lache && _depuisLacher < durLacher;
            if (!Application.isPlaying)
            {
                _tEdition += dt;
                PoserEnEdition(gestes && lacher != null ? lacher : attente, _tEdition);
                return;
            }
            // In play mode the return to waiting happens once, when the gesture ends, with a
            // slower 0.3 s blend.
            if (_lache && !gestes)
            {
                _lache = false;
                animateur.CrossFadeInFixedTime(EtatAttente, 0.30f);
            }
        }

        private void PoserEnEdition(AnimationClip clip, float temps)
        {
            if (clip == null)
            {
                return;
            }
            // Hors Play Mode l'Animator ne joue rien : on joue le clip par
            // Playables, sur la hiérarchie qu'il anime, pour que le starter
            // bouge dans la scène sans lancer le Play.
            animateur.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animateur.Rebind();
            var graphe = PlayableGraph.Create("Starter (édition)");
            var sortie = AnimationPlayableOutput.Create(graphe, "Pose", animateur);
            var lecture = AnimationClipPlayable.Create(graphe, clip);
            sortie.SetSourcePlayable(lecture);
            lecture.SetTime(Mathf.Repeat(temps, clip.length));
            graphe.Evaluate();
            // The graph is destroyed right after evaluation, so each pose leaves nothing running
            // behind it.
            graphe.Destroy();
        }
    }
}
