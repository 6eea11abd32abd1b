namespace LanmeRex.Simulation
{
    /// <summary>
    /// Le temps qu'il fait sur la piste : le vent et l'état du terrain.
    /// </summary>
    public struct Meteo
    {
        public double VentX;
        public double VentY;
        /// <summary>
        /// The force is held apart from the two direction components.
        /// </summary>
        public double VentForce;
        public bool Humide;
        public double DrainTerrain;
    }
}
