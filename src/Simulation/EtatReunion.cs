/*
 * Stages of a meeting, stored as a byte: Salon through Terminee.
 */
namespace LanmeRex.Simulation
{
    public enum EtatReunion : byte
    {
        Salon, Course, EntreCourses, Terminee,
    }
}
