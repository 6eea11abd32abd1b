// Tient lieu du moteur Unity (stand-in) : l'animateur, ses avatars et ses clips, la pose
// humanoïde, et les graphes de lecture de clips. Les clips et les avatars sont des œuvres
// absentes : l'animateur garde l'état qu'on lui demande et son temps, sans poser aucun os, et
// aucun avatar n'est humanoïde.
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest,
        Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm,
        LeftHand, RightHand
    }

    /// <summary>La description d'un squelette ; sans description humaine ici.</summary>
    public sealed class Avatar : Object
    {
        public bool isHuman => false;
    }

    /// <summary>Un clip d'animation : une œuvre absente, vide.</summary>
    public sealed class AnimationClip : Object
    {
        public float length => 0f;
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;

        // L'état joué et le temps passé dedans, en secondes.
        int _etat;
        float _temps;

        /// <summary>Un nombre stable pour un nom d'état (FNV-1a sur l'UTF-8 du nom).</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name)) h = unchecked((h ^ b) * 16777619);
            return unchecked((int)h);
        }

        /// <summary>Sans clip, la durée de l'état est nulle : le temps normalisé part de zéro.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            _etat = stateNameHash;
            _temps = 0f;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
            _etat = stateHashName;
            _temps = 0f;
        }

        public void Update(float deltaTime) => _temps += deltaTime * speed;

        public void Rebind() => _temps = 0f;

        /// <summary>Les os d'un avatar humanoïde ; aucun ici.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    /// <summary>Une pose humanoïde : la rotation du corps et la valeur de chaque muscle.</summary>
    public struct HumanPose
    {
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        /// <summary>Les muscles que le jeu nomme, dans l'ordre de la pose.</summary>
        public static string[] MuscleName { get; } =
        {
            "Spine Left-Right", "Chest Left-Right", "Head Nod Down-Up", "Head Tilt Left-Right",
            "Left Arm Down-Up", "Left Arm Front-Back", "Left Forearm Stretch",
            "Right Arm Down-Up", "Right Arm Front-Back", "Right Forearm Stretch",
        };
    }

    /// <summary>Lit et écrit la pose humanoïde d'un squelette.</summary>
    public sealed class HumanPoseHandler
    {
        HumanPose _pose;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            _pose = new HumanPose { bodyRotation = Quaternion.identity, muscles = new float[HumanTrait.MuscleName.Length] };
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyRotation = _pose.bodyRotation;
            humanPose.muscles = (float[])_pose.muscles.Clone();
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            _pose.bodyRotation = humanPose.bodyRotation;
            _pose.muscles = (float[])humanPose.muscles.Clone();
        }

        public void Dispose() { }
    }
}

namespace UnityEngine.Playables
{
    /// <summary>Un graphe de lecture : sans clip à lire, l'évaluer ne pose rien.</summary>
    public struct PlayableGraph
    {
        public static PlayableGraph Create(string name) => new PlayableGraph();
        public void Evaluate() { }
        public void Destroy() { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        double _temps;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable();
        public void SetTime(double value) => _temps = value;
    }

    public struct AnimationPlayableOutput
    {
        AnimationClipPlayable _source;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
        public void SetSourcePlayable(AnimationClipPlayable playable) => _source = playable;
    }
}
