/*
 * Holds the fixed table of stable horses and draws random ones from a seed. Each horse carries
 * four qualities, a preferred distance, temperament flags and ridden and feet scores. The table's
 * positions serve as horse indices: `Index`, `ParIndex`, `DeLaSpecialite` and `IndexSpecialite`
 * all work on positions in `Chevaux` and the rows of `Specialites`. The lookups differ on a miss:
 * `Par` returns null, while `Index`, `ParIndex` and `IndexSpecialite` fall back to 0, which is the
 * first horse or the polyvalent row. `Tirer` builds a horse that is not in the table, and `Niveau`
 * scores any horse for the drawn description.
 */
using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Le vivier de l'écurie : une réserve de chevaux que le joueur choisit, chacun sa spécialité.
    ///
    /// Huit spécialités, cinq chevaux chacune ; les chevaux de l'IA sont répartis par spécialité.
    /// </summary>
    public static class Ecurie
    {
        /// <summary>
        /// The order of entries is part of the contract, because indices 0 to 39 are what `Index`,
        /// `ParIndex` and `DeLaSpecialite` hand out. Inserting or moving an entry shifts the index
        /// of every later horse. Entry 0 is the fallback for every out-of-range or unknown lookup.
        /// The field is readonly, but the array slots and the horse objects are not, so changing a
        /// horse returned by `Par` or `ParIndex` changes the shared table. No entry sets both
        /// `Fougueux` and `Paresseux`.
        /// </summary>
        public static readonly ChevalEcurie[] Chevaux = new[]
        {
            new ChevalEcurie { Id = "maison", Nom = "", Specialite = "polyvalent", Profil = "Polyvalent", Robe = 0,
                Description = "Le cheval de la maison : bon partout, sans point faible ni coup de génie.",
                Qualites = new StatsCheval { Vitesse = 80, Endurance = 80, Acceleration = 76, Mental = 76 }, DistancePreferee = 2700, Monte = 60, Pieds = 60 },
            new ChevalEcurie { Id = "eclair", Nom = "Éclair de Mars", Specialite = "sprinter", Profil = "Sprinter", Robe = 2, Fougueux = true,
                Description = "Le plus rapide de l'écurie sur 2 100 m, mais nerveux et vite à court de souffle au-delà.",
                Qualites = new StatsCheval { Vitesse = 90, Endurance = 64, Acceleration = 86, Mental = 58 }, DistancePreferee = 2100, Monte = 50, Pieds = 45 },
            new ChevalEcurie { Id = "vieux-loup", Nom = "Vieux Loup", Specialite = "marathonien", Profil = "Marathonien", Robe = 1,
                Description = "Il ne va pas très vite, mais ne s'arrête jamais : fait pour les longues distances.",
                Qualites = new StatsCheval { Vitesse = 76, Endurance = 97, Acceleration = 66, Mental = 86 }, DistancePreferee = 3400, Monte = 70, Pieds = 75 },
            new ChevalEcurie { Id = "petite-reine", Nom = "Petite Reine", Specialite = "finisseur", Profil = "Finisseuse", Robe = 4,
                Description = "Une jument au finish foudroyant : à garder à l'abri jusqu'à la ligne droite.",
                Qualites = new StatsCheval { Vitesse = 81, Endurance = 76, Acceleration = 94, Mental = 66 }, DistancePreferee = 2700, Monte = 55, Pieds = 55 },
            new ChevalEcurie { Id = "roc", Nom = "Roc du Perche", Specialite = "froid", Profil = "Froid et solide", Robe = 3, Paresseux = true,
                Description = "Presque jamais à la faute, mais paresseux : il faut le solliciter pour qu'il donne tout.",
                Qualites = new StatsCheval { Vitesse = 77, Endurance = 86, Acceleration = 70, Mental = 92 }, DistancePreferee = 2850, Monte = 65, Pieds = 90 },
            new ChevalEcurie { Id = "tempete", Nom = "Tempête d'Avril", Specialite = "meneur", Profil = "Meneur", Robe = 0, Fougueux = true,
                Description = "Il aime mener et tenir un gros train, mais il s'énerve et se désunit plus souvent.",
                Qualites = new StatsCheval { Vitesse = 88, Endurance = 80, Acceleration = 70, Mental = 62 }, DistancePreferee = 2700, Monte = 45, Pieds = 40 },
            new ChevalEcurie { Id = "sage", Nom = "Sage de l'Orne", Specialite = "monte", Profil = "Spécialiste du monté", Robe = 2,
                Description = "Régulier à l'attelé, redoutable sous la selle : le meilleur choix pour le trot monté.",
                Qualites = new StatsCheval { Vitesse = 79, Endurance = 82, Acceleration = 78, Mental = 80 }, DistancePreferee = 2700, Monte = 95, Pieds = 65 },
            new ChevalEcurie { Id = "comete", Nom = "Comète Noire", Specialite = "maniable", Profil = "Vive et maniable", Robe = 3,
                Description = "Vive et maniable, à son aise sur la petite piste et ses virages serrés.",
                Qualites = new StatsCheval { Vitesse = 82, Endurance = 74, Acceleration = 84, Mental = 72 }, DistancePreferee = 2175, Monte = 60, Pieds = 70 },
            new ChevalEcurie { Id = "vagabond", Nom = "Vagabond d'Ourville", Specialite = "polyvalent", Profil = "Polyvalent", Robe = 1,
                Description = "Aussi à l'aise partout que le cheval de la maison, avec un peu plus de souffle et un peu moins de pointe.",
                Qualites = new StatsCheval { Vitesse = 79, Endurance = 83, Acceleration = 75, Mental = 79 }, DistancePreferee = 2700, Monte = 70, Pieds = 70 },
            new ChevalEcurie { Id = "orchidee", Nom = "Orchidée du Gué", Specialite = "polyvalent", Profil = "Polyvalente", Robe = 4,
                Description = "Une jument complète, qui ne refuse aucune distance : ni la meilleure ni la pire dans aucun domaine.",
                Qualites = new StatsCheval { Vitesse = 81, Endurance = 78, Acceleration = 80, Mental = 72 }, DistancePreferee = 2850, Monte = 65, Pieds = 60 },
            new ChevalEcurie { Id = "mistral", Nom = "Mistral d'Anjou", Specialite = "sprinter", Profil = "Sprinter", Robe = 0, Fougueux = true,
                Description = "La plus grosse pointe de vitesse de l'écurie. Au-delà de 2 100 m, il n'en reste rien.",
                Qualites = new StatsCheval { Vitesse = 92, Endurance = 60, Acceleration = 82, Mental = 60 }, DistancePreferee = 2100, Monte = 40, Pieds = 50 },
            new ChevalEcurie { Id = "flamme", Nom = "Flamme de Caen", Specialite = "sprinter", Profil = "Sprinteuse", Robe = 2,
                Description = "Très rapide et plus calme que les autres sprinters : elle tient un peu plus longtemps.",
                Qualites = new StatsCheval { Vitesse = 89, Endurance = 68, Acceleration = 84, Mental = 62 }, DistancePreferee = 2175, Monte = 55, Pieds = 60 },
            new ChevalEcurie { Id = "ombre", Nom = "Ombre du Bocage", Specialite = "finisseur", Profil = "Finisseur", Robe = 3,
                Description = "Une accélération terrible dans les derniers 300 m. Avant cela, il ne faut rien lui demander.",
                Qualites = new StatsCheval { Vitesse = 79, Endurance = 80, Acceleration = 92, Mental = 70 }, DistancePreferee = 2700, Monte = 60, Pieds = 65 },
            new ChevalEcurie { Id = "javelot", Nom = "Javelot des Prés", Specialite = "finisseur", Profil = "Finisseur de fond", Robe = 1,
                Description = "Il finit fort même après une longue course, mais manque de vitesse pure pour aller chercher les sprinters.",
                Qualites = new StatsCheval { Vitesse = 77, Endurance = 84, Acceleration = 90, Mental = 68 }, DistancePreferee = 2850, Monte = 75, Pieds = 55 },
            new ChevalEcurie { Id = "boreal", Nom = "Boréal de Sologne", Specialite = "marathonien", Profil = "Marathonien", Robe = 4,
                Description = "Un moteur diesel : plus la course est longue, plus il prend l'avantage sur les autres.",
                Qualites = new StatsCheval { Vitesse = 75, Endurance = 95, Acceleration = 70, Mental = 88 }, DistancePreferee = 3400, Monte = 60, Pieds = 80 },
            new ChevalEcurie { Id = "sarrasin", Nom = "Sarrasin du Val", Specialite = "marathonien", Profil = "Marathonien", Robe = 1, Paresseux = true,
                Description = "Infatigable et sûr de son allure, mais il faut le pousser : seul, il se contente de suivre.",
                Qualites = new StatsCheval { Vitesse = 78, Endurance = 92, Acceleration = 68, Mental = 84 }, DistancePreferee = 3200, Monte = 80, Pieds = 85 },
            new ChevalEcurie { Id = "kaiser", Nom = "Kaiser de l'Iton", Specialite = "meneur", Profil = "Meneur", Robe = 3,
                Description = "Fait pour prendre la tête et tenir un train dur jusqu'au bout. Il n'a pas de finish : il doit lâcher les autres avant.",
                Qualites = new StatsCheval { Vitesse = 87, Endurance = 84, Acceleration = 66, Mental = 66 }, DistancePreferee = 2850, Monte = 50, Pieds = 55 },
            new ChevalEcurie { Id = "altesse", Nom = "Altesse du Moulin", Specialite = "meneur", Profil = "Meneuse", Robe = 2, Fougueux = true,
                Description = "Elle veut partir devant et n'aime pas être enfermée. Nerveuse : le galop n'est jamais loin.",
                Qualites = new StatsCheval { Vitesse = 89, Endurance = 78, Acceleration = 72, Mental = 60 }, DistancePreferee = 2700, Monte = 60, Pieds = 50 },
            new ChevalEcurie { Id = "granit", Nom = "Granit de Vire", Specialite = "froid", Profil = "Froid et sûr", Robe = 3, Paresseux = true,
                Description = "Le cheval qui ne fait jamais de faute, quels que soient le terrain et la ferrure. Mais il ne va pas vite.",
                Qualites = new StatsCheval { Vitesse = 76, Endurance = 88, Acceleration = 68, Mental = 95 }, DistancePreferee = 3000, Monte = 70, Pieds = 95 },
            new ChevalEcurie { Id = "bastion", Nom = "Bastion des Ormes", Specialite = "froid", Profil = "Froid et complet", Robe = 1,
                Description = "Sûr de son allure sans être lent : le choix raisonnable quand le terrain est mauvais.",
                Qualites = new StatsCheval { Vitesse = 80, Endurance = 82, Acceleration = 72, Mental = 90 }, DistancePreferee = 2700, Monte = 75, Pieds = 88 },
            new ChevalEcurie { Id = "aiglon", Nom = "Aiglon des Sources", Specialite = "monte", Profil = "Spécialiste du monté", Robe = 0,
                Description = "Né pour porter un jockey : sous la selle, il ne perd rien de ses moyens. À l'attelé, il est banal.",
                Qualites = new StatsCheval { Vitesse = 80, Endurance = 80, Acceleration = 76, Mental = 78 }, DistancePreferee = 2700, Monte = 98, Pieds = 70 },
            new ChevalEcurie { Id = "duchesse", Nom = "Duchesse de Brière", Specialite = "monte", Profil = "Montée et endurante", Robe = 4,
                Description = "À l'aise sous la selle et sur les longues distances : la jument des courses montées de fond.",
                Qualites = new StatsCheval { Vitesse = 77, Endurance = 90, Acceleration = 72, Mental = 82 }, DistancePreferee = 3200, Monte = 92, Pieds = 75 },
            new ChevalEcurie { Id = "farfadet", Nom = "Farfadet du Mesnil", Specialite = "maniable", Profil = "Vif et maniable", Robe = 2,
                Description = "Court et vif : il gagne du terrain dans chaque virage de la petite piste.",
                Qualites = new StatsCheval { Vitesse = 83, Endurance = 74, Acceleration = 86, Mental = 70 }, DistancePreferee = 2175, Monte = 55, Pieds = 72 },
            new ChevalEcurie { Id = "lucine", Nom = "Lucine de la Rance", Specialite = "maniable", Profil = "Vive et adroite", Robe = 0,
                Description = "Rapide et facile à placer, elle se faufile là où les grands chevaux ne passent pas.",
                Qualites = new StatsCheval { Vitesse = 84, Endurance = 72, Acceleration = 83, Mental = 74 }, DistancePreferee = 2100, Monte = 65, Pieds = 68 },
            new ChevalEcurie { Id = "isard", Nom = "Isard de Falaise", Specialite = "polyvalent", Profil = "Polyvalent", Robe = 3,
                Description = "Ni pointe ni coup de reins, mais il est encore là quand les autres ont donné : le cheval des courses indécises.",
                Qualites = new StatsCheval { Vitesse = 78, Endurance = 85, Acceleration = 74, Mental = 82 }, DistancePreferee = 2700, Monte = 72, Pieds = 72 },
            new ChevalEcurie { Id = "nymphe", Nom = "Nymphe du Perche", Specialite = "polyvalent", Profil = "Polyvalente", Robe = 2,
                Description = "Complète et un peu plus vive que les autres polyvalents, au prix d'un souffle plus court.",
                Qualites = new StatsCheval { Vitesse = 83, Endurance = 75, Acceleration = 82, Mental = 74 }, DistancePreferee = 2200, Monte = 62, Pieds = 66 },
            new ChevalEcurie { Id = "foudre", Nom = "Foudre de Gacé", Specialite = "sprinter", Profil = "Sprinter", Robe = 4, Fougueux = true,
                Description = "Il part comme un coup de fusil et mène tant qu'il peut. Passé 2 100 m, il rend les armes d'un coup.",
                Qualites = new StatsCheval { Vitesse = 93, Endurance = 58, Acceleration = 85, Mental = 56 }, DistancePreferee = 2100, Monte = 45, Pieds = 42 },
            new ChevalEcurie { Id = "caline", Nom = "Câline du Houlme", Specialite = "sprinter", Profil = "Sprinteuse", Robe = 1,
                Description = "Vitesse de sprinteuse et tête froide : elle se laisse placer sans s'énerver, mais accélère moins sec.",
                Qualites = new StatsCheval { Vitesse = 88, Endurance = 70, Acceleration = 78, Mental = 72 }, DistancePreferee = 2175, Monte = 60, Pieds = 62 },
            new ChevalEcurie { Id = "titan", Nom = "Titan de Brionne", Specialite = "marathonien", Profil = "Marathonien", Robe = 0,
                Description = "Il avance au même rythme du départ à l'arrivée, quelle que soit la distance. Le train ne le fait pas craquer.",
                Qualites = new StatsCheval { Vitesse = 74, Endurance = 97, Acceleration = 66, Mental = 90 }, DistancePreferee = 3400, Monte = 65, Pieds = 82 },
            new ChevalEcurie { Id = "vestale", Nom = "Vestale des Landes", Specialite = "marathonien", Profil = "Marathonienne", Robe = 2,
                Description = "Du fond, et un reste de vitesse que les autres marathoniens n'ont pas : plus fragile sur le plat du terrain lourd.",
                Qualites = new StatsCheval { Vitesse = 80, Endurance = 90, Acceleration = 72, Mental = 80 }, DistancePreferee = 3000, Monte = 78, Pieds = 78 },
            new ChevalEcurie { Id = "escrime", Nom = "Escrime du Pin", Specialite = "finisseur", Profil = "Finisseuse", Robe = 4,
                Description = "Le finish le plus sec de l'écurie, sur 200 m seulement. Placée trop tôt, elle ne sert à rien.",
                Qualites = new StatsCheval { Vitesse = 78, Endurance = 74, Acceleration = 95, Mental = 64 }, DistancePreferee = 2700, Monte = 58, Pieds = 60 },
            new ChevalEcurie { Id = "rafale", Nom = "Rafale de Conches", Specialite = "finisseur", Profil = "Finisseur", Robe = 0,
                Description = "Il finit vite sans avoir besoin d'être caché : un finisseur qu'on peut laisser courir devant.",
                Qualites = new StatsCheval { Vitesse = 83, Endurance = 78, Acceleration = 88, Mental = 74 }, DistancePreferee = 2200, Monte = 68, Pieds = 70 },
            new ChevalEcurie { Id = "rempart", Nom = "Rempart d'Argentan", Specialite = "froid", Profil = "Froid et lourd", Robe = 1, Paresseux = true,
                Description = "Le plus sûr de tous, et le plus lent : sur terrain lourd et déferré, il passe là où les autres se désunissent.",
                Qualites = new StatsCheval { Vitesse = 73, Endurance = 90, Acceleration = 64, Mental = 96 }, DistancePreferee = 3200, Monte = 72, Pieds = 97 },
            new ChevalEcurie { Id = "quietude", Nom = "Quiétude de Sées", Specialite = "froid", Profil = "Froide et régulière", Robe = 4,
                Description = "Rien ne la trouble, ni le train ni la bousculade. Elle ne gagne que si la course a été dure pour les autres.",
                Qualites = new StatsCheval { Vitesse = 79, Endurance = 86, Acceleration = 74, Mental = 92 }, DistancePreferee = 2850, Monte = 80, Pieds = 84 },
            new ChevalEcurie { Id = "consul", Nom = "Consul de Bernay", Specialite = "meneur", Profil = "Meneur", Robe = 2,
                Description = "Il prend la corde et durcit le train mètre après mètre. S'il est repris dans la ligne droite, c'est fini.",
                Qualites = new StatsCheval { Vitesse = 85, Endurance = 88, Acceleration = 64, Mental = 70 }, DistancePreferee = 3000, Monte = 55, Pieds = 62 },
            new ChevalEcurie { Id = "fanfare", Nom = "Fanfare du Neubourg", Specialite = "meneur", Profil = "Meneuse", Robe = 0, Fougueux = true,
                Description = "Elle veut la tête dès l'élastique et tient un train de sprinteuse. Nerveuse, et vite à bout si on la reprend.",
                Qualites = new StatsCheval { Vitesse = 91, Endurance = 72, Acceleration = 74, Mental = 56 }, DistancePreferee = 2175, Monte = 50, Pieds = 46 },
            new ChevalEcurie { Id = "cavalier", Nom = "Cavalier de Lisieux", Specialite = "monte", Profil = "Spécialiste du monté", Robe = 1,
                Description = "Sous la selle, il a la pointe d'un sprinter. À l'attelé, il ne tient pas la distance.",
                Qualites = new StatsCheval { Vitesse = 86, Endurance = 70, Acceleration = 82, Mental = 74 }, DistancePreferee = 2200, Monte = 96, Pieds = 62 },
            new ChevalEcurie { Id = "esther", Nom = "Esther du Merlerault", Specialite = "monte", Profil = "Montée et sûre", Robe = 3,
                Description = "La jument des courses montées sur terrain gras : elle ne fatigue pas le jockey et ne se désunit jamais.",
                Qualites = new StatsCheval { Vitesse = 76, Endurance = 84, Acceleration = 74, Mental = 90 }, DistancePreferee = 2850, Monte = 94, Pieds = 86 },
            new ChevalEcurie { Id = "pivot", Nom = "Pivot de Vimoutiers", Specialite = "maniable", Profil = "Vif et maniable", Robe = 4,
                Description = "Il tourne court et relance à la sortie de chaque virage : sur la petite piste, il gagne à chaque tour.",
                Qualites = new StatsCheval { Vitesse = 82, Endurance = 76, Acceleration = 88, Mental = 72 }, DistancePreferee = 2100, Monte = 60, Pieds = 74 },
            new ChevalEcurie { Id = "anguille", Nom = "Anguille de Beaumont", Specialite = "maniable", Profil = "Maniable et rusée", Robe = 1,
                Description = "Elle se place où elle veut, à la corde comme à l'extérieur, mais n'a pas la pointe des sprinteuses.",
                Qualites = new StatsCheval { Vitesse = 81, Endurance = 80, Acceleration = 82, Mental = 78 }, DistancePreferee = 2175, Monte = 70, Pieds = 66 },
        };

        /// <summary>Les spécialités, pour proposer un tirage par spécialité et pour composer le lot des IA.</summary>
        public static readonly string[,] Specialites = new string[,]
        {
            { "polyvalent", "POLYVALENTS", "Bons partout, sans point faible ni coup de génie." },
            { "sprinter", "SPRINTERS", "De la vitesse pure sur les courtes distances, plus rien au-delà." },
            { "finisseur", "FINISSEURS", "À garder à l'abri : ils passent tout le monde dans la ligne droite." },
            { "marathonien", "MARATHONIENS", "Du souffle à revendre : ils prennent l'avantage après 3 000 m." },
            { "meneur", "MENEURS", "Faits pour prendre la tête et tenir un train dur, sans finish." },
            { "froid", "CHEVAUX FROIDS", "Presque jamais à la faute, même sur terrain lourd." },
            { "monte", "TROT MONTÉ", "À l'aise sous la selle : le bon choix pour une course montée." },
            { "maniable", "PETITE PISTE", "Vifs et adroits : ils gagnent du terrain dans les virages serrés." },
        };
        /// <summary>
        /// Counts the rows of the first dimension, which is 8 with the table above. This is the
        /// loop bound `IndexSpecialite` uses.
        /// </summary>
        public static int NombreSpecialites => Specialites.GetLength(0);

        /// <summary>Les chevaux d'écurie dont c'est la spécialité (répartition des chevaux de l'IA).</summary>
        public static int[] DeLaSpecialite(string cle)
        {
            // A list is used because the number of matches is not known ahead. With the table
            // above it holds five indices for each listed key.
            var resultat = new List<int>();
            // Scans in table order, so the indices come back ascending. For example, "sprinter"
            // yields {1, 10, 11, 26, 27}.
            for (var i = 0; i < Chevaux.Length; i++)
                if (Chevaux[i].Specialite == cle) resultat.Add(i);
            // A key that no horse carries, including a heading from column 1 or a different letter
            // case, gives an empty array rather than null.
            return resultat.ToArray();
        }

        /// <summary>La spécialité (ligne de <see cref="Specialites"/>) d'un cheval de l'écurie.</summary>
        public static int IndexSpecialite(int cheval)
        {
            // An out-of-range horse index maps to row 0, the polyvalent row, the same answer a
            // real polyvalent horse gets.
            if (cheval < 0 || cheval >= Chevaux.Length) return 0;
            // Compares against column 0 of each row, so the specialty keys in `Chevaux` must match
            // those strings exactly. Example: horse 4 has key "froid", which matches at row 5.
            for (var i = 0; i < NombreSpecialites; i++)
                if (Specialites[i, 0] == Chevaux[cheval].Specialite) return i;
            // Reached when a horse's key has no row. The caller again gets 0, so a miss cannot be
            // told apart from a polyvalent horse.
            return 0;
        }

        /// <summary>
        /// Linear search by `Id`. It returns the first match, so a duplicated `Id` would hide the
        /// later entry.
        /// </summary>
        public static ChevalEcurie Par(string id)
        {
            // The comparison is ordinal and case-sensitive. A horse from `Tirer` has the `Id`
            // "tirage" and is never found here.
            foreach (var cheval in Chevaux)
                if (cheval.Id == id) return cheval;
            // Unlike `Index` and `ParIndex`, a miss here yields null, so callers must check for
            // it.
            return null;
        }

        /// <summary>
        /// Turns an `Id` into a table position, the form that `ParIndex` and the specialty lookups
        /// take.
        /// </summary>
        public static int Index(string id)
        {
            // Same first-match scan as `Par`, but it returns the position instead of the horse.
            for (var i = 0; i < Chevaux.Length; i++)
                if (Chevaux[i].Id == id) return i;
            // An unknown `Id`, including "tirage", silently maps to 0, the first horse. Callers
            // that need to detect a miss should use `Par`.
            return 0;
        }

        /// <summary>
        /// Any index outside 0 to 39 returns the first horse, `IndexTirage` (255) included. A drawn
        /// horse therefore has to be kept as an object rather than recovered through its index.
        /// </summary>
        public static ChevalEcurie ParIndex(int index)
            => index >= 0 && index < Chevaux.Length ? Chevaux[index] : Chevaux[0];

        /// <summary>Valeur de l'index d'un cheval tiré au sort, hors de l'écurie (qui va jusqu'à 39).</summary>
        public const int IndexTirage = 255;

        /// <summary>
        /// The 20 first words of drawn names. `Tirer` picks one uniformly and joins it to one of
        /// the 16 endings, giving 320 possible names.
        /// </summary>
        static readonly string[] Debuts =
        {
            "Brise", "Éclat", "Ruban", "Nuage", "Sirocco", "Galant", "Pépite", "Rafale", "Ondine", "Zéphyr",
            "Orage", "Bijou", "Farceur", "Fleur", "Comte", "Belle", "Tonnerre", "Lutin", "Perle", "Hardi",
        };

        /// <summary>
        /// Each ending starts with a space, so the plain concatenation in `Tirer` yields names such
        /// as "Brise du Perche". An ending added without the leading space would glue the two words
        /// together.
        /// </summary>
        static readonly string[] Fins =
        {
            " du Perche", " de Brière", " des Landes", " du Val", " d'Auge", " de la Rance", " du Bocage", " des Prés",
            " de Sologne", " du Mesnil", " de l'Iton", " de Vire", " des Ormes", " du Moulin", " de la Touques", " des Sources",
        };

        /// <summary>Tire un cheval au sort : nom, robe, qualités, distance préférée, caractère, monte et pieds.</summary>
        public static ChevalEcurie Tirer(int graine)
        {
            // Every value below comes from this one seeded generator. The same seed therefore
            // rebuilds the same horse, but only while the sequence and number of draws stay as
            // written. Reordering or adding a draw changes every horse for every seed.
            var rnd = new Random(graine);
            // Sets a shared base level in [60, 90). The four qualities scatter around it, so a
            // drawn horse is evenly strong or evenly weak rather than having random, unrelated
            // stats.
            var niveau = 60 + rnd.NextDouble() * 30;
            // Each call consumes one draw and adds an offset in [-12, +12) to the base level. It
            // then clamps to [45, 98] and rounds. Since the base is at least 60, results land
            // between 48 and 98. Example: base 75 and a draw of 0.9 give 75 + 0.4 × 24 = 84.6,
            // which rounds to 85.
            double Qualite() => Math.Round(Math.Max(45, Math.Min(98, niveau + (rnd.NextDouble() - 0.5) * 24)));
            // The object initializer calls `Qualite` left to right, so `Vitesse` takes the first
            // draw and `Mental` the fourth.
            var qualites = new StatsCheval { Vitesse = Qualite(), Endurance = Qualite(), Acceleration = Qualite(), Mental = Qualite() };
            // The ridden score is independent of the base level and ranges from 30 to 95 after
            // rounding. At 85 or more it decides the profile below.
            var monte = Math.Round(30 + rnd.NextDouble() * 65);
            // The same preferred distances used by the table, and each is equally likely to be
            // drawn.
            var distances = new[] { 2100.0, 2175.0, 2700.0, 2850.0, 3400.0 };
            // `Next(5)` returns 0 to 4, always a valid index into `distances`.
            var distance = distances[rnd.Next(distances.Length)];
            // About 15% of drawn horses are lazy.
            var paresseux = rnd.NextDouble() < 0.15;
            // The short-circuit keeps a lazy horse from also being fiery. When the horse is lazy,
            // it also skips a draw, which shifts every later value such as the name, coat and feet
            // for that seed. Overall about 0.85 × 0.18 ≈ 15.3% of horses come out fiery.
            var fougueux = !paresseux && rnd.NextDouble() < 0.18;
            // Two draws, first word then ending, so the name depends on everything drawn before
            // it.
            var nom = Debuts[rnd.Next(Debuts.Length)] + Fins[rnd.Next(Fins.Length)];
            // Coat in 0 to 4, the same range as the table's `Robe` values.
            var robe = rnd.Next(5);
            // Feet score drawn like the ridden score, 30 to 95, and not tied to the base level.
            var pieds = Math.Round(30 + rnd.NextDouble() * 65);
            // Checked in order: a ridden score of 85 or more wins outright. Otherwise the highest
            // quality names the profile, and because of the `>=` comparisons, ties go to the
            // earlier of speed, endurance and acceleration. Example: ridden 60, V80 E85 A85 M70
            // gives 85 >= max(85, 70), so "Endurant". Mental only wins when it is strictly above
            // acceleration.
            var profil = monte >= 85 ? "À l'aise sous la selle"
                : qualites.Vitesse >= Math.Max(qualites.Endurance, Math.Max(qualites.Acceleration, qualites.Mental)) ? "Rapide"
                : qualites.Endurance >= Math.Max(qualites.Acceleration, qualites.Mental) ? "Endurant"
                : qualites.Acceleration >= qualites.Mental ? "Finisseur" : "Froid et régulier";
            // `Specialite` is not assigned here, so it keeps whatever default `ChevalEcurie`
            // gives. The "tirage" `Id` is shared by every drawn horse and is not unique.
            var cheval = new ChevalEcurie
            {
                Id = "tirage", Nom = nom, Profil = profil, Robe = robe, Qualites = qualites,
                DistancePreferee = distance, Paresseux = paresseux, Fougueux = fougueux, Monte = monte, Pieds = pieds,
            };
            // The description needs the finished horse because `Niveau` reads its qualities.
            // Thresholds are checked from the top: 86 or more, 78, 70, else modest. Example: V85
            // E80 A80 M75 gives 34 + 47 = 81, which is "un bon cheval.".
            cheval.Description = $"Tiré au sort : {(Niveau(cheval) >= 86 ? "un crack !" : Niveau(cheval) >= 78 ? "un bon cheval." : Niveau(cheval) >= 70 ? "un cheval honnête." : "un cheval modeste.")} Pas convaincu ? Tirez-en un autre.";
            // The horse is a fresh object each call, separate from `Chevaux`, so changing it never
            // touches the table.
            return cheval;
        }

        /// <summary>
        /// A weighted mean in which speed counts double and the weights sum to 1, so the result
        /// stays on the 0 to 100 quality scale. Example: the first table horse gives 80 × 0.4 + (80
        /// + 76 + 76) × 0.2 = 32 + 46.4 = 78.4, which rounds to 78.
        /// </summary>
        public static int Niveau(ChevalEcurie c)
            => (int)Math.Round(c.Qualites.Vitesse * 0.4 + c.Qualites.Endurance * 0.2 + c.Qualites.Acceleration * 0.2 + c.Qualites.Mental * 0.2);
    }
}
