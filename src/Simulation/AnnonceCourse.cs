namespace LanmeRex.Simulation
{
    /// <summary>
    /// Une annonce de la course : le texte a afficher, le numero du cheval
    /// quand l'annonce est a son sujet, et si c'est un commentaire.
    /// </summary>
    public struct AnnonceCourse
    {
        /// <summary>
        /// Numero only applies when the announcement is about a horse.
        /// </summary>
        public string Texte;
        public int Numero;
        public bool Commentaire;
    }
}
