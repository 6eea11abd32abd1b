using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le départ de la course : la charge de la scène de piste se fait dans le dos d'un
    /// objet qui survit au changement de scène, derrière un voile plein écran (« EN PISTE… »)
    /// qui ne tombe qu'une fois la nouvelle scène chargée et démarrée : le joueur ne voit
    /// aucun écran intermédiaire.
    /// </summary>
    public sealed class AllerALaCourse : MonoBehaviour
    {
        static bool _enRoute;

        public static void Partir(string scene)
        {
            // A second request while a load is in progress is ignored. The flag is reset on both
            // the normal path and the fallback path.
            if (_enRoute) return;
            _enRoute = true;
            var porteur = new GameObject("Vers la course");
            // The carrier and its veil survive the scene change, so the veil stays over the screen
            // while the new scene appears.
            DontDestroyOnLoad(porteur);
            porteur.AddComponent<AllerALaCourse>().StartCoroutine(Charger(porteur, scene));
        }

        /// <summary>Les tons du voile de chargement.</summary>
        static readonly Color Fond = new Color(0.035f, 0.075f, 0.06f);
        static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);

        static IEnumerator Charger(GameObject porteur, string scene)
        {
            var canvas = Voile(porteur.transform);
            // Waits one frame so the veil is drawn before the load starts.
            yield return null; // une trame avant la charge
            AsyncOperation op = null;
            try { op = SceneManager.LoadSceneAsync(scene); }
            catch (System.Exception e) { Debug.LogWarning("Chargement en arrière-plan impossible : " + e.Message); }
            if (op == null)
            {
                // Repli défensif : le changement de scène direct.
                _enRoute = false;
                Destroy(porteur);
                // The fallback shows no veil: the carrier is destroyed before the direct load.
                SceneManager.LoadScene(scene);
                yield break;
            }
            while (!op.isDone) yield return null;
            // Waits one more frame after loading, so the new scene has run Start before the veil
            // is removed.
            yield return null; // la scène de piste passe son Start
            if (canvas != null) Destroy(canvas.gameObject);
            _enRoute = false;
            Destroy(porteur);
        }

        static Canvas Voile(Transform parent)
        {
            var go = new GameObject("Voile de chargement", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(parent, false);
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above the other overlay canvases with lower sorting orders.
            c.sortingOrder = 900;
            var s = go.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Ecran.Adapter(s, Ecran.Portrait, 1f);
            var fond = new GameObject("Fond", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            fond.transform.SetParent(go.transform, false);
            fond.color = Fond;
            Etirer(fond.rectTransform);
            var txt = new GameObject("Texte", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            txt.transform.SetParent(go.transform, false);
            txt.font = Polices.Titre != null ? Polices.Titre : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            txt.fontSize = 34;
            txt.fontStyle = FontStyle.Bold;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Or;
            txt.text = "EN PISTE…";
            Etirer(txt.rectTransform);
            return c;
        }

        static void Etirer(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
