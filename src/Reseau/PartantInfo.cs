namespace LanmeRex.Reseau
{
    /// <summary>
    /// Un partant tel que le joueur le voit avant le départ : qui le possède, à quelle cote
    /// et avec quelles couleurs.
    /// </summary>
    public sealed class PartantInfo
    {
        /// <summary>
        /// One public field each, filled in by the caller; no checking is done here.
        /// </summary>
        public int Numero, Casaque, Toque, Robe, Tenue;
        public string Nom;
        public int JoueurId;
        public double Cote;
    }
}
