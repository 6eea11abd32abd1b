// Tient lieu du moteur Unity (stand-in) : le temps des trames et ce qu'une coroutine peut attendre.
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>Le temps, avancé par le lecteur à chaque trame.</summary>
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Lecteur.Horloge;
    }

    public class YieldInstruction { }

    /// <summary>Une attente que la coroutine reprend chaque trame tant que keepWaiting est vrai.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    /// <summary>Attend en temps réel, sans l'échelle de temps.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _secondes;
        double _fin = -1;
        public WaitForSecondsRealtime(float time) { _secondes = time; }

        public override bool keepWaiting
        {
            get
            {
                if (_fin < 0) _fin = Lecteur.Horloge + _secondes;
                return Lecteur.Horloge < _fin;
            }
        }
    }

    /// <summary>Reprend la coroutine à la fin de la trame, après LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Une opération menée par le lecteur (un chargement de scène) ; la coroutine qui l'attend reprend une fois faite.</summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> _fin;
        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else _fin += value; }
            remove { _fin -= value; }
        }

        internal void Terminer()
        {
            isDone = true;
            _fin?.Invoke(this);
            _fin = null;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Hote;
        internal readonly System.Collections.Generic.Stack<IEnumerator> Pile = new System.Collections.Generic.Stack<IEnumerator>();
        /// <summary>Ce que la coroutine attend (null : la trame suivante) et la trame où elle s'est mise à l'attendre.</summary>
        internal object Attente;
        internal int Trame;
        internal bool Finie;

        internal Coroutine(MonoBehaviour hote, IEnumerator routine) { Hote = hote; Pile.Push(routine); }
    }
}
