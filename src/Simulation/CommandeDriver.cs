namespace LanmeRex.Simulation
{
    /// <summary>
    /// Ce que le driver demande à son cheval pour l'image en cours.
    /// </summary>
    public struct CommandeDriver
    {
        public int Allure;
        public int Direction;
        /// <summary>
        /// Attaque and Retenir are two separate flags, not one mode, so the command can carry both.
        /// </summary>
        public bool Attaque;
        public bool Retenir;
        public float Sprint;
        public bool Oreilles;
    }
}
