using System;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Les 5 000 chevaux des marchés fictifs. Un cheval n’est pas stocké : son numéro suffit à le
    /// retrouver, car son nom, ses qualités, son âge se calculent chaque fois à l’identique. Le
    /// catalogue pèse donc autant en mémoire pour 5 000 chevaux que pour un seul.
    ///
    /// Le niveau n’est pas écrit à la main : il vient des qualités réelles, de sorte que zéro en
    /// vitesse fait automatiquement un mauvais cheval.
    /// </summary>
    public static class Catalogue
    {
        public const int Taille = 5000;

        static readonly string[] Debuts = {
            "Aurore", "Bagatelle", "Balthazar", "Bourrasque", "Calypso", "Capitaine", "Cerise",
            "Charmeur", "Chimère", "Cobalt", "Colibri", "Corsaire", "Cristal", "Dandy", "Diablotin",
            "Domino", "Duchesse", "Écume", "Élixir", "Émeraude", "Épopée", "Escale", "Espiègle",
            "Étincelle", "Fanfare", "Farandole", "Félicité", "Filou", "Flambeur", "Floraison",
            "Fougère", "Frimas", "Frisson", "Gavotte", "Géant", "Girandole", "Givre", "Grenade",
            "Grisou", "Hirondelle", "Houle", "Iris", "Ivresse", "Jasmin", "Joyau", "Jubilé",
            "Kermesse", "Lagon", "Lavande", "Liberté", "Loustic", "Lumière", "Macadam", "Magicien",
            "Malice", "Mandarine", "Mascaret", "Mélodie", "Mistral", "Muscade", "Mystère", "Nectar",
            "Noisette", "Nomade", "Oasis", "Obsidienne", "Opale", "Orpailleur", "Ouragan", "Paladin",
            "Panache", "Papillon", "Pastel", "Phénix", "Pirate", "Plume", "Polka", "Prélude", "Quartz",
            "Quiétude", "Radieux", "Rébus", "Rodéo", "Romance", "Rubis", "Sabre", "Safran", "Saphir",
            "Sarabande", "Sortilège", "Sultan", "Tabasco", "Talisman", "Tango", "Tempo", "Titan",
            "Topaze", "Tornade", "Trésor", "Tulipe", "Ulysse", "Vaillant", "Vanille", "Velours",
            "Vertige", "Voltige", "Vulcain", "Zénith", "Zigzag", "Arlequin",
        };

        static readonly string[] Fins = {
            " des Brumes", " du Vallon", " de la Lande", " des Genêts", " du Coteau", " de l'Étang",
            " des Saules", " du Bocage", " de la Garenne", " des Tilleuls", " du Grand Pré", " de la Source",
            " des Hêtres", " du Clos", " de la Mare", " des Aulnes", " du Rocher", " de la Forge",
            " des Vignes", " du Plateau", " de la Croix", " des Moissons", " du Marais", " de la Butte",
            " des Charmes", " du Verger", " de la Fontaine", " des Ajoncs", " du Castel", " de la Prairie",
            " des Brandes", " du Hameau", " de la Rivière", " des Fougères", " du Menhir", " de la Chaume",
            " des Collines", " du Pressoir", " de la Grève", " des Écluses", " du Gué", " de la Futaie",
            " des Tourelles", " du Moulinet", " de la Bruyère", " des Cerisiers", " du Bourg", " de la Vallée",
            " des Roseaux", " du Belvédère", " de la Côte", " des Mésanges", " du Lavoir", " de la Ferme",
            " des Peupliers",
        };

        /// <summary>Ce qu’un cheval sait bien faire : un sprinter et un finisseur n’ont pas la même
        /// fiche, alors qu’ils ont le même niveau — c’est ce qui fait les distances favorites.</summary>
        static readonly string[] Profils = {
            "Polyvalent", "Sprinter", "Finisseur", "Marathonien", "Meneur", "Froid et régulier", "Spécialiste du monté",
        };

        static readonly string[] Robes = { "bai", "bai brun", "alezan", "noir", "gris" };
        static readonly string[] RobesFeminines = { "baie", "baie brune", "alezane", "noire", "grise" };

        /// <summary>Le cheval du catalogue à ce numéro, toujours le même d’un appel à l’autre.</summary>
        public static ChevalEcurie Cheval(int numero)
        {
            // Brings any integer, negative ones included, into 0..Taille-1: for example -1 becomes
            // 4999 and 5001 becomes 1.
            numero = ((numero % Taille) + Taille) % Taille;
            // The seed depends only on the number, so the same number always draws the same horse;
            // the multiplication wraps around on purpose.
            var hasard = new Hasard(unchecked(12648430UL + (ulong)numero * 2685821657736338717UL));

            // Draws are consumed in a fixed order; adding, removing or reordering a draw changes
            // every horse after that point.
            int profil = hasard.Entier(Profils.Length);
            // Le niveau de base, avant la spécialité : la puissance rend les très bons plus rares.
            double niveau = 58d + 36d * Math.Pow(hasard.Reel(), 1.35);

            // La spécialité déplace les qualités autour du niveau et fixe les distances où il brille.
            double vit = 0, end = 0, acc = 0, men = 0;
            double[] distances;
            switch (profil)
            {
                // Profile indices follow the Profils array: 1 is Sprinter, 2 Finisseur, 3
                // Marathonien, 4 Meneur, 5 Froid et régulier, 6 Spécialiste du monté and 0
                // Polyvalent.
                case 1: vit = 7; acc = 6; end = -10; distances = new[] { 2100d, 2175d }; break;
                case 2: acc = 10; vit = 2; men = -6; distances = new[] { 2175d, 2700d, 2850d }; break;
                case 3: end = 12; vit = -6; acc = -4; distances = new[] { 2850d, 3400d }; break;
                case 4: vit = 6; end = 4; men = -8; distances = new[] { 2700d, 2850d }; break;
                case 5: men = 10; vit = -4; distances = new[] { 2700d, 2850d, 3400d }; break;
                case 6: distances = new[] { 2175d, 2700d, 2850d }; break;
                default: distances = new[] { 2100d, 2175d, 2700d, 2850d, 3400d }; break;
            }

            // Each quality is its own draw of ±8 around level plus profile shift; for example
            // level 70 for a sprinter centres speed on 77 and can land anywhere from 69 to 85.
            double q = Qualite(niveau + vit, hasard);
            double e = Qualite(niveau + end, hasard);
            double a = Qualite(niveau + acc, hasard);
            double m = Qualite(niveau + men, hasard);

            // The ridden specialist always gets 85 to 98 in ridden racing, while the others get 25
            // to 85.
            double monte = profil == 6 ? Math.Round(85 + hasard.Reel() * 13) : Math.Round(25 + hasard.Reel() * 60);
            bool fougueux = hasard.Reel() < (profil == 4 ? .55 : profil == 1 ? .35 : .12);
            // Fiery and lazy exclude each other; the lazy draw is skipped entirely for a fiery
            // horse, so the draw sequence after this line varies with the temperament.
            bool paresseux = !fougueux && hasard.Reel() < (profil == 5 ? .40 : .12);

            double r = hasard.Reel();
            // Coat share: 42% bay, 24% dark bay, 18% chestnut, 10% black and 6% grey, as indices
            // into Robes.
            int robe = r < .42 ? 0 : r < .66 ? 1 : r < .84 ? 2 : r < .94 ? 3 : 4;
            double s = hasard.Reel();
            char sexe = s < .40 ? 'F' : s < .75 ? 'H' : 'M';
            // Age is 3 to 10 inclusive.
            int age = 3 + hasard.Entier(8);

            double distance = distances[hasard.Entier(distances.Length)];
            // Les pieds sont un travail de maréchal-ferrant sans rapport avec le cheval lui-même.
            double pieds = Math.Round(25 + hasard.Reel() * 70);

            var c = new ChevalEcurie
            {
                Id = "catalogue-" + numero,
                Nom = Nom(numero),
                Profil = Profils[profil],
                Qualites = new StatsCheval { Vitesse = q, Endurance = e, Acceleration = a, Mental = m },
                DistancePreferee = distance,
                Paresseux = paresseux,
                Fougueux = fougueux,
                Monte = monte,
                Robe = robe,
                Age = age,
                Sexe = sexe,
                Numero = numero,
                Pieds = pieds,
            };
            // The description comes from the computed level, not from the drawn level, so it
            // matches what Fiche displays.
            int niv = Ecurie.Niveau(c);
            c.Description = niv >= 86 ? "Un crack." : niv >= 78 ? "Un très bon cheval."
                : niv >= 70 ? "Un cheval honnête." : "Un cheval modeste.";
            return c;
        }

        // Une qualité autour de son centre, à ±8 points, bornée entre 45 et 98.
        static double Qualite(double centre, Hasard h)
            => Math.Round(Math.Max(45, Math.Min(98, centre + (h.Reel() - .5) * 16)));

        static string Nom(int numero)
        {
            // Toutes les combinaisons début + fin, mélangées une fois pour toutes dans un ordre fixe :
            // le numéro d’un cheval désigne sa place dans ce mélange.
            var ordre = _ordreNoms;
            if (ordre == null)
            {
                // The name pool holds Debuts.Length × Fins.Length combinations; if it is smaller
                // than Taille, the modulo below repeats names.
                int paquet = Debuts.Length * Fins.Length;
                ordre = new int[paquet];
                for (int i = 0; i < paquet; i++) ordre[i] = i;
                // The shuffle uses its own fixed seed, separate from the horses, so the name order
                // stays the same whatever number is asked first.
                var h = new Hasard(0xF0DD_7A1FUL);
                // Fisher–Yates shuffle: each position swaps with a random index at or before it,
                // giving a permutation without duplicates.
                for (int i = paquet - 1; i > 0; i--)
                {
                    int j = h.Entier(i + 1);
                    int echange = ordre[i];
                    ordre[i] = ordre[j];
                    ordre[j] = echange;
                }
                _ordreNoms = ordre;
            }
            int combinaison = ordre[numero % ordre.Length];
            // Splits a combination index into a start and an ending: index = start × Fins.Length +
            // ending.
            return Debuts[combinaison / Fins.Length] + Fins[combinaison % Fins.Length];
        }

        public const int Index = 254;

        /// <summary>Le mélange des combinaisons de noms, calculé au premier besoin.</summary>
        static int[] _ordreNoms;

        /// <summary>La fiche d’un cheval du catalogue, prête à poser dans un écran.</summary>
        public static string Fiche(ChevalEcurie c)
        {
            var s = c.Qualites;
            bool f = c.Sexe == 'F';
            // The coat index is clamped so a Robe of -1 or out of range still reads from the
            // tables.
            int robe = Math.Max(0, Math.Min(Robes.Length - 1, c.Robe));
            string sexe = c.Sexe == 'F' ? "jument" : c.Sexe == 'H' ? "hongre" : "mâle";
            string tempe = c.Fougueux ? (f ? "fougueuse" : "fougueux") : c.Paresseux ? (f ? "paresseuse" : "paresseux") : "calme";
            return c.Profil + "  ·  niveau " + Ecurie.Niveau(c) + " / 100"
                + (c.Age > 0 ? "  ·  " + sexe + " de " + c.Age + " ans, " + (f ? RobesFeminines[robe] : Robes[robe]) : "")
                + "\nVitesse " + s.Vitesse + "  ·  Endurance " + s.Endurance + "  ·  Accélération " + s.Acceleration + "  ·  Mental " + s.Mental
                + "\nÀ son meilleur sur " + Metres(c.DistancePreferee) + "  ·  " + tempe + "  ·  monté " + c.Monte + "  ·  pieds " + c.Pieds;
        }

        static string Metres(double m)
        {
            int r = (int)Math.Round(m);
            // Groups thousands with a space: 2850 becomes "2 850 m", and 2100 becomes "2 100 m"
            // thanks to the three-digit padding.
            return r < 1000 ? r + " m" : r / 1000 + " " + (r % 1000).ToString("000") + " m";
        }

        // Un tirage à graine fixe : la même graine doit donner les mêmes chevaux d’une version à l’autre.
        sealed class Hasard
        {
            ulong _etat;
            public Hasard(ulong graine) { _etat = graine; }
            ulong Suivant()
            {
                unchecked
                {
                    // SplitMix64 step: the fixed increment followed by these shifts and
                    // multiplications gives a reproducible sequence; changing a constant changes
                    // every horse.
                    _etat += 0x9E3779B97F4A7C15UL;
                    ulong z = _etat;
                    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                    z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                    return z ^ (z >> 31);
                }
            }
            /// <summary>
            /// Keeps the top 53 bits for a double in [0, 1), which is never exactly 1.
            /// </summary>
            public double Reel() => (Suivant() >> 11) * (1.0 / (1UL << 53));
            /// <summary>
            /// The Min guards the upper bound so the result stays in 0..n-1.
            /// </summary>
            public int Entier(int n) => Math.Min(n - 1, (int)(Reel() * n));
        }
    }
}
