namespace LanmeRex.Simulation
{
    /// <summary>Où en est un cheval sur la piste : départ, ligne droite,
    /// virage, relief, dernier virage, ligne droite finale, arrivée.</summary>
    public static class ZonesPiste
    {
        const double LongueurDepart = 100, LongueurArrivee = 50, PasExamen = 10;

        /// <summary>La zone au point d'avance <paramref name="s"/>, avec
        /// <paramref name="resteAParcourir"/> mètres avant le poteau et
        /// <paramref name="avance"/> mètres déjà courus.</summary>
        public static ZonePiste Zone(Piste piste, double s, double resteAParcourir, double avance)
        {
            if (resteAParcourir <= LongueurArrivee) return ZonePiste.Arrivee;
            if (avance < LongueurDepart) return ZonePiste.Depart;
            int relief = SeanceCourse.Relief(piste, s);
            if (relief > 0) return ZonePiste.Montee;
            if (relief < 0) return ZonePiste.Descente;
            bool virage = piste.EnVirage(s);
            // Passe la fin du virage en cours, puis cherche un autre virage avant le poteau.
            double d = 0;
            while (virage && d < resteAParcourir && piste.EnVirage(s + d)) d += PasExamen;
            for (; d < resteAParcourir; d += PasExamen)
                if (piste.EnVirage(s + d)) return virage ? ZonePiste.Virage : ZonePiste.LigneDroite;
            return virage ? ZonePiste.DernierVirage : ZonePiste.LigneDroiteFinale;
        }

        public static string Nom(ZonePiste zone)
        {
            switch (zone)
            {
                case ZonePiste.Depart: return "départ";
                case ZonePiste.LigneDroite: return "ligne droite";
                case ZonePiste.Virage: return "virage";
                case ZonePiste.Montee: return "montée";
                case ZonePiste.Descente: return "descente";
                case ZonePiste.DernierVirage: return "dernier virage";
                case ZonePiste.LigneDroiteFinale: return "ligne droite finale";
                case ZonePiste.Arrivee: return "arrivée";
                default: return "";
            }
        }
    }
}
