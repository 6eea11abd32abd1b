namespace LanmeRex.Simulation
{
    /// <summary>
    /// Un événement du départ, son texte et le coureur qu'il concerne.
    /// </summary>
    public struct MessageDepart
    {
        public Evenement Quoi;
        public string Texte;
        /// <summary>
        /// This references a runner object.
        /// </summary>
        public Coureur Concerne;
    }
}
