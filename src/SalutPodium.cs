using UnityEngine;

namespace LanmeRex
{
    /// <summary>
    /// La présentation qui suit l’arrivée : le gagnant lève les bras, les autres attendent
    /// les mains devant eux, au repos. Le MONDE (lieu, caméra, personnages) est celui de la
    /// course ; seul le corps d’un jockey est repris.
    /// </summary>
    public sealed class SalutPodium : MonoBehaviour
    {
        /// <summary>Le gagnant, qui lève les bras.</summary>
        public bool Vainqueur;
        /// <summary>Décalage de rythme, pour que les salutations ne soient pas au diapason.</summary>
        public float Decalage;

        Animator _animateur;
        HumanPoseHandler _poseur;
        HumanPose _pose;
        Transform _hanches;
        Transform _piedGauche, _piedDroit;
        Vector3 _marche;
        bool _pret;
        static string[] _noms;

        /// <summary>L’animateur est coupé : le corps se pose ensuite muscle par muscle, et le
        /// bassin est gardé au-dessus de la marche.</summary>
        public void Preparer(Animator animateur, Vector3 marche)
        {
            _animateur = animateur;
            _marche = marche;
            // Without a humanoid avatar the method stops here and _pret stays false, so LateUpdate
            // leaves the body untouched and the animator keeps running.
            if (_animateur == null || _animateur.avatar == null || !_animateur.avatar.isHuman) return;

            // The animator is disabled first; otherwise it would overwrite each frame the pose
            // written by SetHumanPose in LateUpdate.
            _animateur.enabled = false;
            _poseur = new HumanPoseHandler(_animateur.avatar, _animateur.transform);
            _poseur.GetHumanPose(ref _pose);
            _hanches = _animateur.GetBoneTransform(HumanBodyBones.Hips);
            _piedGauche = _animateur.GetBoneTransform(HumanBodyBones.LeftFoot);
            _piedDroit = _animateur.GetBoneTransform(HumanBodyBones.RightFoot);
            // Only a pose with muscles can be driven; an empty muscle array leaves the jockey
            // unposed.
            _pret = _pose.muscles != null && _pose.muscles.Length > 0;
        }

        void OnDestroy()
        {
            // HumanPoseHandler holds native memory and must be disposed when the component goes
            // away.
            if (_poseur != null) { _poseur.Dispose(); _poseur = null; }
        }

        void LateUpdate()
        {
            if (!_pret) return;
            float t = Time.time * 2.4f + Decalage;

            // Every muscle is reset each frame, so only the muscles named below move and nothing
            // carries over from the previous frame.
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            if (Vainqueur)
            {
                // Les deux bras levés, le V des supporters, avec un léger balancement.
                float monte = 0.88f + 0.14f * Mathf.Sin(t);
                Muscle("Left Arm Down-Up", monte);
                Muscle("Right Arm Down-Up", monte);
                Muscle("Left Forearm Stretch", 0.85f + 0.15f * Mathf.Sin(t * 1.3f));
                Muscle("Right Forearm Stretch", 0.85f + 0.15f * Mathf.Sin(t * 1.3f + 0.7f));
            }
            else
            {
                // Le bras au repos, les mains par devant.
                // La petite boucle du bras est la petite secousse des rênes quand le cheval bouge la tête.
                float rene = Mathf.Abs(Mathf.Sin(t * 1.6f));
                Muscle("Left Arm Down-Up", -0.15f);
                Muscle("Right Arm Down-Up", -0.15f);
                Muscle("Left Arm Front-Back", 0.30f + 0.28f * rene);
                Muscle("Right Arm Front-Back", 0.30f + 0.28f * rene);
                Muscle("Left Forearm Stretch", 0.55f);
                Muscle("Right Forearm Stretch", 0.55f);
            }
            // La même respiration pour tous.
            float respire = Mathf.Sin(t * 0.45f);
            Muscle("Spine Left-Right", respire * 0.10f);
            Muscle("Chest Left-Right", respire * 0.08f);
            Muscle("Head Tilt Left-Right", respire * 0.18f);
            Muscle("Head Nod Down-Up", Mathf.Sin(t * 0.8f) * 0.10f);

            // The body rotation is forced to identity so the pose never tilts the whole character;
            // the position is corrected separately below.
            _pose.bodyRotation = Quaternion.identity;
            _poseur.SetHumanPose(ref _pose);

            if (_hanches == null || _piedGauche == null || _piedDroit == null) return;
            // The 0.07 lowers the ground line below the lower foot bone, since the foot bone sits
            // above the sole.
            float sol = Mathf.Min(_piedGauche.position.y, _piedDroit.position.y) - 0.07f;
            // Le bassin est ramené au-dessus de la marche, les pieds posés dessus.
            transform.position += new Vector3(_marche.x - _hanches.position.x, _marche.y - sol, _marche.z - _hanches.position.z);
        }

        /// <summary>
        /// Looks a muscle up by its Unity name; an unknown name is silently ignored and the muscle
        /// keeps its value.
        /// </summary>
        void Muscle(string nom, float valeur)
        {
            // Noms Unity génériques des muscles du modèle humanoïde commun (cf. HumanTrait).
            if (_noms == null) _noms = HumanTrait.MuscleName;
            // The loop stops at the shorter of the two arrays, so a pose with fewer muscles than
            // the name list cannot overrun.
            for (int i = 0; i < _noms.Length && i < _pose.muscles.Length; i++)
                if (_noms[i] == nom) { _pose.muscles[i] = valeur; return; }
        }
    }
}
