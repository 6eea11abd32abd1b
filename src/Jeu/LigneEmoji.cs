namespace LanmeRex.Jeu
{
    /// Un emoji tel qu'il est rangé pour l'affichage.
    public sealed class LigneEmoji
    {
        /// <summary>
        /// Player id, display name, emoji index, spectator flag and time of receipt.
        /// </summary>
        public int JoueurId;
        public string Pseudo = "";
        public int Emoji;
        public bool Spectateur;
        public float Heure;
    }
}
