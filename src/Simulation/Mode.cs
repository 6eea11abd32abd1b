/*
 * Three driving modes; EtatCoureur.Mode sends them as bytes 0, 1, 2.
 */
namespace LanmeRex.Simulation
{
    public enum Mode
    {
        Allure, Retenir, Attaque,
    }
}
