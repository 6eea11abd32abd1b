using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Les cotes, partagées par la simulation (qui les pose au départ) et par l’interface
    /// (qui les affiche et produit les tickets). La note de chaque cheval devient une
    /// probabilité par une exponentielle normalisée sur le peloton ; la cote est la part
    /// rendue aux parieurs divisée par cette probabilité, bornée puis arrondie.
    ///
    /// La note tient compte du numéro de départ.
    /// </summary>
    public static class Cotes
    {
        /// <summary>
        /// L’écart de note qui sépare deux chevaux d’un facteur e de probabilité : plus il est
        /// grand, plus les cotes se resserrent.
        /// </summary>
        const double Etalement = 132;

        /// <summary>La part rendue aux parieurs : une cote vaut 0,85 divisé par la probabilité.</summary>
        const double Prelevement = 0.85;

        /// <summary>
        /// Cap on the shortest odds, reached only by a very clear favourite.
        /// </summary>
        const double CoteMin = 1.8;

        const double CoteMax = 99;

        /// <summary>Poids de la vitesse dans la note.</summary>
        const double PoidsVitesse = 10.39;
        /// <summary>Poids de l’endurance dans la note.</summary>
        const double PoidsEndurance = 1.63;
        /// <summary>Poids du mental dans la note.</summary>
        const double PoidsMental = 2.79;
        /// <summary>Poids de la main du jockey dans la note.</summary>
        const double PoidsMain = 0.88;
        /// <summary>Ce que coûtent, dans la note, 100 m d’écart entre la distance de la course et
        /// la distance préférée du cheval.</summary>
        const double PoidsDistance = -34.6;

        /// <summary>
        /// Le bonus de note de chaque numéro de départ ; au-delà du tableau, chaque numéro de plus
        /// retire encore 60 au dernier bonus.
        /// </summary>
        const double BonusPlaceAuDela = -60;
        /// <summary>
        /// Indexed by starting number minus one; starting number 1 reads the first entry.
        /// </summary>
        static readonly double[] BonusPlace = {
            33, 48, 38, 37, 24, -4, 168, 113, 27, -33, -132, -154, 34, -53, -116, -198,
        };

        static double Place(int numero)
        {
            // A number of zero or less gets no bonus.
            if (numero <= 0) return 0;
            if (numero <= BonusPlace.Length) return BonusPlace[numero - 1];
            // Past the table the bonus keeps falling: number 18 gives -198 + 2 × -60 = -318.
            return BonusPlace[BonusPlace.Length - 1] + (numero - BonusPlace.Length) * BonusPlaceAuDela;
        }

        /// <summary>La note d’un cheval : plus elle est haute, meilleures sont ses chances.</summary>
        public static double Note(Coureur r, double distance, bool monte)
        {
            if (r == null) return 0;
            var s = r.Stats;
            double note = PoidsVitesse * s.Vitesse + PoidsEndurance * s.Endurance + PoidsMental * s.Mental
                + PoidsMain * r.Jockey.Main + Place(r.Numero);
            if (distance > 0 && r.DistancePreferee > 0)
                note += PoidsDistance * Math.Abs(distance - r.DistancePreferee) / 100;
            // In ridden racing, a quarter of the rating is replaced by riding aptitude, weighted
            // like speed.
            if (monte) note = note * .75 + r.AptitudeMonte * PoidsVitesse * .25;
            return note;
        }

        /// <summary>Pose la cote de chaque cheval d’une course, à partir de ses qualités.</summary>
        public static void Poser(Course c, double distance, bool monte)
        {
            if (c?.Coureurs == null || c.Coureurs.Count == 0) return;
            var notes = new double[c.Coureurs.Count];
            double meilleure = double.MinValue;
            for (int i = 0; i < notes.Length; i++)
            {
                notes[i] = Note(c.Coureurs[i], distance, monte);
                if (notes[i] > meilleure) meilleure = notes[i];
            }

            // Les notes sont ramenées à la meilleure avant l’exponentielle, pour qu’elle ne déborde pas.
            double masse = 0;
            var poids = new double[notes.Length];
            for (int i = 0; i < notes.Length; i++)
            {
                // Subtracting the best rating makes the largest exponent 0, so the best weight is
                // 1, masse is at least 1, and no exponential can overflow.
                poids[i] = Math.Exp((notes[i] - meilleure) / Etalement);
                masse += poids[i];
            }

            for (int i = 0; i < notes.Length; i++)
            {
                // Example: two horses with a 132-point gap have weights 1 and e⁻¹, so p ≈ 0.73 and
                // 0.27, giving raw odds of 1.16 (raised to 1.8) and 3.1.
                double p = masse > 0 ? poids[i] / masse : 1.0 / notes.Length;
                double coteBrute = p > 0 ? Prelevement / p : CoteMax;
                c.Coureurs[i].Cote = Arrondir(Math.Max(CoteMin, Math.Min(CoteMax, coteBrute)));
            }
        }

        static double Arrondir(double cote)
        {
            // Sous 10, un dixième compte déjà (4.1 n’est pas 4.0) ; au-delà, un chiffre de trop.
            return cote < 10 ? Math.Round(cote, 1) : Math.Round(cote);
        }

        /// <summary>La cote telle qu’on l’écrit : « 3,1 », « 12 », et « — » quand il n’y en a pas.</summary>
        public static string Texte(double cote)
        {
            if (cote <= 0) return "—";
            // Under 10 the French culture writes a decimal comma, as in "3,1"; above that it is a
            // whole number with no separator.
            return cote < 10 ? cote.ToString("0.0", CultureInfo.GetCultureInfo("fr-FR"))
                             : cote.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Le numéro du favori : celui qui a la plus petite cote.</summary>
        public static int Favori(Course c)
        {
            if (c?.Coureurs == null) return 0;
            int meneur = 0;
            double meilleure = double.MaxValue;
            foreach (var r in c.Coureurs)
                if (r.Cote > 0 && r.Cote < meilleure) { meilleure = r.Cote; meneur = r.Numero; }
            return meneur;
        }

        /// <summary>Le <paramref name="combien"/> premiers du classement (numéros), favoris d’abord.</summary>
        public static List<int> Selection(Course c, int combien)
        {
            var numeros = new List<int>();
            if (c?.Coureurs == null) return numeros;
            var courants = new List<Coureur>(c.Coureurs);
            // Runners without odds are dropped before the sort, so they never enter the selection.
            courants.RemoveAll(r => r.Cote <= 0);
            courants.Sort((a, b) => a.Cote.CompareTo(b.Cote));
            for (int i = 0; i < courants.Count && i < combien; i++) numeros.Add(courants[i].Numero);
            return numeros;
        }
    }
}
