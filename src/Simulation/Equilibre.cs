namespace LanmeRex.Simulation
{
    /// <summary>
    /// Les coefficients d'équilibrage du modèle de course : abri (<see cref="Abri"/>), nez au vent
    /// (<see cref="NezAuVent"/>), épaisseur, récupération, réserve d'énergie et moral.
    /// </summary>
    public static class Equilibre
    {
        // leviers de rendement
        public static double AbriVentDeFace = 0.75;
        /// <summary>
        /// These are mutable static fields, not constants, so any code can retune them while the
        /// game runs.
        /// </summary>
        public static double Abri = 0.79;
        public static double NezAuVent = 1.16;
        
        // moral
        public static double MoralAbri = 0.31;
        /// <summary>
        /// The moral coefficients for running in front and running wide are negative, unlike the
        /// one for shelter.
        /// </summary>
        public static double MoralNezAuVent = -0.22;
        public static double MoralEpaisseur = -0.65;

        // leviers moteurs
        public static double Epaisseur = 1.11;
        
        
        // récupération
        public static double RecuperationTrain = 0.55;
        public static double RecuperationSoutenue = 0.22;

        // réserve d'énergie
        public static double ReserveAbri = 1.02; 
        public static double ReserveSeul = 0.72;

        
    }
}
