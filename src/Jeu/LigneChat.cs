namespace LanmeRex.Jeu
{
    /// Un message tel qu'il est rangé pour l'affichage : le pseudo est déjà
    /// lisible ici, pas au moment où on le dessine.
    public sealed class LigneChat
    {
        /// <summary>
        /// Heure is when the line was stored; Spectateur marks a message from a non-racer.
        /// </summary>
        public string Pseudo = "";
        public string Texte = "";
        public bool Spectateur;
        public float Heure;
    }
}
