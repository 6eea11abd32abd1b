namespace LanmeRex.Simulation
{
    /// <summary>
    /// Un joueur engagé dans une course, avec sa tenue et son cheval.
    /// </summary>
    public struct EngageHumain
    {
        public int JoueurId;
        public string Nom;
        public string Driver;
        public int Casaque;
        public int Toque;
        public int Tenue;
        public int Cheval;
        /// <summary>
        /// This is the seed for the horse draw, carried with each entrant.
        /// </summary>
        public int GraineTirage;
        public int Bonus;
        public int Classement;
        public int Ferrure;
        public int Usure;
    }
}
