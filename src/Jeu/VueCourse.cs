/*
 * Eleven race view choices, from Poursuite through Large, named as listed.
 */
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    public enum VueCourse
    {
        Poursuite, Tele, Sulky, Realisation, Peloton, Helico, Profil, Tribune, Face, Proche, Large,
    }
}
