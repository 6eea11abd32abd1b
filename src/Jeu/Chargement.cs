using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Un écran de chargement : tant qu'il est actif, quelque chose se charge, et le contrôle des
    /// interfaces attend avant de parcourir le menu.
    /// </summary>
    public sealed class Chargement : MonoBehaviour
    {
    }
}
