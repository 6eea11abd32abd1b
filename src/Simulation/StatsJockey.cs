/*
 * Four double-valued rider skills: hands, cornering, finish and start.
 */
namespace LanmeRex.Simulation
{
    public struct StatsJockey
    {
        public double Main;
        public double Virage;
        public double Finish;
        public double Depart;
    }
}
