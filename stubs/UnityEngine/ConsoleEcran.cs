// Tient lieu du moteur Unity (stand-in) : l'écran et le clavier, à la console du lecteur. « ecran »
// écrit l'interface visible (chaque texte actif dans l'ordre de la hiérarchie, chaque bouton ou
// autre élément cliquable entre crochets, par son libellé ou son nom) ; « clic TEXTE » clique
// l'élément de ce libellé ou de ce nom par le système d'événements, « clic TEXTE #N » le N-ième
// qu'« ecran » écrit [TEXTE] ; « touche NOM » appuie une touche le temps d'une trame,
// « appuyer NOM » / « relacher NOM » la tiennent puis la lâchent ; « saisir TEXTE » tape le texte.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Lecteur
    {
        [CommandeConsole("ecran")]
        static void Ecran(string _)
        {
            Console.Out.WriteLine("--- écran ---");
            foreach (GameObject racine in Racines())
                Lister(racine, Console.Out);
            Console.Out.WriteLine("---");
        }

        /// <summary>Les racines de la scène active, puis celles qui survivent aux changements de scène.</summary>
        static List<GameObject> Racines()
        {
            var racines = new List<GameObject>(SceneActive.Racines);
            racines.AddRange(SceneDurable.Racines);
            return racines;
        }

        /// <summary>Un objet actif et ses enfants ; rien sous un groupe transparent.</summary>
        static void Lister(GameObject go, System.IO.TextWriter sortie)
        {
            if (!go.activeInHierarchy) return;
            var groupe = go.GetComponent<CanvasGroup>();
            if (groupe != null && groupe.isActiveAndEnabled && groupe.alpha <= 0f) return;
            var texte = go.GetComponent<Text>();
            if (Cliquable(go)) sortie.WriteLine("[" + Libelle(go) + "]");
            else if (texte != null && texte.isActiveAndEnabled && texte.text.Length > 0 && !EstLibelle(texte))
                sortie.WriteLine(Ligne(texte));
            foreach (Transform enfant in go.transform) Lister(enfant.gameObject, sortie);
        }

        static string Ligne(Text t) => t.text.Replace("\n", " / ");

        /// <summary>Un objet qui prend le clic ou l'appui : un bouton, un champ de saisie, une zone à presser…</summary>
        static bool Cliquable(GameObject go)
        {
            foreach (Component c in go._composants)
                if ((c is IPointerClickHandler || c is IPointerDownHandler) && c is Behaviour b && b.isActiveAndEnabled) return true;
            return false;
        }

        /// <summary>Le premier texte non vide de l'objet cliquable, ou son nom.</summary>
        static string Libelle(GameObject go)
        {
            foreach (Text t in go.GetComponentsInChildren<Text>())
                if (t.isActiveAndEnabled && t.text.Length > 0) return Ligne(t);
            return go.name;
        }

        /// <summary>Le texte est le libellé d'un objet cliquable au-dessus de lui, déjà écrit entre crochets.</summary>
        static bool EstLibelle(Text t)
        {
            for (Transform p = t.transform; p != null; p = p.parent)
                if (Cliquable(p.gameObject)) return Libelle(p.gameObject) == Ligne(t);
            return false;
        }

        /// <summary>Les objets actifs, dans l'ordre de la hiérarchie.</summary>
        static IEnumerable<GameObject> Parcourir(GameObject go)
        {
            if (!go.activeInHierarchy) yield break;
            yield return go;
            foreach (Transform enfant in go.transform)
                foreach (GameObject g in Parcourir(enfant.gameObject)) yield return g;
        }

        [CommandeConsole("clic")]
        static void Clic(string nom)
        {
            // « clic TEXTE #N » : le N-ième qu'« ecran » écrit [TEXTE].
            int rang = 1, diese = nom.LastIndexOf(" #", StringComparison.Ordinal);
            bool parRang = diese > 0 && int.TryParse(nom.Substring(diese + 2), out rang);
            if (parRang) nom = nom.Substring(0, diese).TrimEnd();
            else rang = 1;
            GameObject cible = null;
            foreach (GameObject racine in Racines())
                foreach (GameObject go in Parcourir(racine))
                    if (cible == null && Cliquable(go)
                        && (string.Equals(Libelle(go), nom, StringComparison.OrdinalIgnoreCase) || !parRang && string.Equals(go.name, nom, StringComparison.OrdinalIgnoreCase))
                        && --rang == 0)
                        cible = go;
            if (cible == null) throw new ArgumentException("rien de cliquable « " + nom + " ».");
            for (Transform t = cible.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<CanvasGroup>() is CanvasGroup g && g.isActiveAndEnabled && !g.blocksRaycasts)
                    throw new ArgumentException("« " + nom + " » est sous un groupe qui ne prend pas les clics.");
            if (EventSystem.current == null) throw new InvalidOperationException("aucun EventSystem dans la scène : l'interface ne reçoit pas de clic.");
            Mouse.current.leftButton.Appuyer(Time.frameCount + 1);
            Mouse.current.leftButton.Relacher(Time.frameCount + 2);
            EventSystem.current.Cliquer(cible);
        }

        [CommandeConsole("touche")]
        static void Touche(string nom)
        {
            KeyControl t = Keyboard.current.Nommee(nom);
            t.Appuyer(Time.frameCount + 1);
            t.Relacher(Time.frameCount + 2);
        }

        [CommandeConsole("appuyer")]
        static void Appuyer(string nom) => Keyboard.current.Nommee(nom).Appuyer(Time.frameCount + 1);

        [CommandeConsole("relacher")]
        static void Relacher(string nom) => Keyboard.current.Nommee(nom).Relacher(Time.frameCount + 1);

        [CommandeConsole("saisir")]
        static void Saisir(string texte) => Keyboard.current.Taper(texte);
    }
}
