/*
 * Race phases; both car classes treat MiseEnPlace and Echauffement as before the start.
 */
namespace LanmeRex.Simulation
{
    public enum PhaseCourse
    {
        MiseEnPlace, Course, Arrivee, Echauffement,
    }
}
