/*
 * Eight kinds of track section, listed from Depart to Arrivee.
 */
namespace LanmeRex.Simulation
{
    public enum ZonePiste
    {
        Depart, LigneDroite, Virage, Montee, Descente, DernierVirage, LigneDroiteFinale, Arrivee,
    }
}
