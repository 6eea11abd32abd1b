/*
 * Three race strategies a runner can follow: Leader, Attentiste, Regulier.
 */
namespace LanmeRex.Simulation
{
    public enum Strategie
    {
        Leader, Attentiste, Regulier,
    }
}
