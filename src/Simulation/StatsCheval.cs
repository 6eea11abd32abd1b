/*
 * Four double-valued horse characteristics: speed, endurance, acceleration and mental.
 */
namespace LanmeRex.Simulation
{
    public struct StatsCheval
    {
        public double Vitesse;
        public double Endurance;
        public double Acceleration;
        public double Mental;
    }
}
