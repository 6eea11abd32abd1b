/*
 * Three race disciplines a race can belong to: Plat, Obstacle, Trot.
 */
namespace LanmeRex.Simulation
{
    public enum Discipline
    {
        Plat, Obstacle, Trot,
    }
}
