/*
 * Kinds of start events, carried by MessageDepart in its Quoi field.
 */
namespace LanmeRex.Simulation
{
    public enum Evenement
    {
        Annonce, FauxDepart, Elimine, Lacher,
    }
}
