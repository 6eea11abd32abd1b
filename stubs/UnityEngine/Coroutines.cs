// Tient lieu du moteur Unity (stand-in) : les coroutines, reprises par le lecteur après Update
// (yield null, AsyncOperation, attentes CustomYieldInstruction) ou en fin de trame
// (WaitForEndOfFrame). Un IEnumerator rendu par yield court jusqu'au bout avant que sa coroutine reprenne.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Lecteur
    {
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();

        internal static Coroutine Lancer(MonoBehaviour hote, IEnumerator routine)
        {
            var c = new Coroutine(hote, routine);
            _coroutines.Add(c);
            Avancer(c);
            return c;
        }

        internal static void ArreterCoroutines(Behaviour hote)
        {
            foreach (Coroutine c in _coroutines.ToArray())
                if (c.Hote == (object)hote) Terminer(c);
        }

        static void Terminer(Coroutine c)
        {
            c.Finie = true;
            _coroutines.Remove(c);
        }

        /// <summary>Reprend les coroutines dont l'attente est finie, posée lors d'une trame précédente (ou WaitForEndOfFrame en fin de trame).</summary>
        static void ReprendreCoroutines(bool finDeTrame)
        {
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.Finie || (c.Attente is WaitForEndOfFrame) != finDeTrame) continue;
                if (!finDeTrame && (c.Trame == Time.frameCount || c.Attente is AsyncOperation op && !op.isDone)) continue;
                Avancer(c);
            }
        }

        static void Avancer(Coroutine c)
        {
            while (!c.Finie)
            {
                if (c.Hote == null) { Terminer(c); return; }
                IEnumerator e = c.Pile.Peek();
                bool suite;
                try { suite = e.MoveNext(); }
                catch (System.Exception ex)
                {
                    Debug.LogError(ex);
                    Terminer(c);
                    return;
                }
                if (c.Finie) return;
                if (!suite)
                {
                    c.Pile.Pop();
                    if (c.Pile.Count == 0) Terminer(c);
                    continue;
                }
                if (e.Current is IEnumerator sous)
                {
                    c.Pile.Push(sous);
                    continue;
                }
                c.Attente = e.Current;
                c.Trame = Time.frameCount;
                return;
            }
        }
    }
}
