// Tient la place de l'hôte du moteur Unity : le programme passe la ligne de commande au lecteur du
// stand-in, avec les scènes du jeu (Scenes.cs) et l'assemblage des scripts du jeu.
using System.Reflection;
using UnityEngine;

namespace LanmeRex.Lanceur
{
    static class Programme
    {
        static int Main(string[] arguments)
        {
            Lecteur.DeclarerScene("Menu", Scenes.Menu);
            Lecteur.DeclarerScene("Course", Scenes.Course);
            return Lecteur.Executer(arguments, Assembly.Load("Assembly-CSharp"));
        }
    }
}
