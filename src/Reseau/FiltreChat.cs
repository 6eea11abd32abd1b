using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanmeRex.Reseau
{
    /// <summary>
    /// Filtre le tchat avant qu'un message ne soit transmis à l'ensemble du salon.
    ///
    /// Les mots interdits et quelques expressions sont masqués par des astérisques ; le reste du
    /// message garde sa forme d'origine.
    /// </summary>
    public static class FiltreChat
    {
        private static readonly HashSet<string> Mots = new HashSet<string>
        {
            // Insultes de base.
            "con", "cons", "conne", "connes", "connard", "connards", "connasse", "connasses",
            "salop", "salope", "salopes", "salaud", "salauds", "pute", "putes", "putain", "pouffiasse",
            "encule", "encules", "enculer", "enfoire", "enfoires", "batard", "batards", "fdp", "ntm",
            "nique", "niquer", "niqué", "pd", "pede", "pedes", "tapette", "tarlouze",

            // Scatologie.
            "merde", "merdeux", "bite", "couille", "couilles", "chier",

            // Handicap, santé mentale.
            "abruti", "abrutis", "debile", "debiles", "attarde", "mongol", "gogol", "trisomique", "tg",

            // Origine, communauté.
            "negro", "negre", "negres", "bougnoule", "bougnoules", "youpin", "youpins", "raton",
            "bamboula", "gouine", "chienne", "grognasse", "cul", "baltringue",

            // Mêmes mots en anglais — un serveur peut recevoir des joueurs d'ailleurs.
            "fuck", "fucking", "fucker", "motherfucker", "shit", "bitch", "bitches", "asshole", "cunt",
            "nigger", "nigga", "faggot", "fag", "retard", "dick", "pussy", "slut", "whore",
            "bastard", "wanker", "twat",
        };

        /// <summary>Ce qu'il faut réduire au silence en plus d'un simple mot-clé.</summary>
        private static readonly Regex[] Expressions =
        {
            new Regex(@"fils\W+de\W+(pute|chienne)", RegexOptions.IgnoreCase),
            new Regex(@"ta\W+(gueule|mere|race)", RegexOptions.IgnoreCase),
            new Regex(@"nique\W+ta", RegexOptions.IgnoreCase),
            new Regex(@"va\W+te\W+faire", RegexOptions.IgnoreCase),
            new Regex(@"sale\W+(noir|arabe|juif|pd|pede)", RegexOptions.IgnoreCase),
            new Regex(@"kill\W+your\W*self", RegexOptions.IgnoreCase),
            new Regex(@"suicide\W+toi", RegexOptions.IgnoreCase),
        };

        /// <summary>Le texte expurgé, forme d'origine conservée hors des passages masqués.</summary>
        public static string Filtrer(string texte)
        {
            // Null becomes an empty string; an empty string is returned as is.
            if (string.IsNullOrEmpty(texte)) return texte ?? "";

            // Normalisé pour la détection seulement : les majuscules, les accents et les chiffres
            // ou symboles mis à la place d'une lettre ne doivent pas rendre un mot interdit
            // méconnaissable aux yeux du filtre.
            StringBuilder normalise = new StringBuilder(texte.Length);
            foreach (char caractere in texte) normalise.Append(Normaliser(caractere));
            // Normaliser maps one character to one character, so indices in g line up exactly with
            // the original text.
            string g = normalise.ToString();

            // Masking is applied to a copy of the original, so unmasked parts keep their case,
            // accents and symbols.
            StringBuilder sortie = new StringBuilder(texte);

            // Mis en correspondance mot entier : un mot interdit inscrit dans un autre mot
            // (« dick » dans « dickens », par exemple) ne compte pas.
            for (int i = 0; i < g.Length;)
            {
                // '@', '$', '!' and '|' were already turned into letters in g, so "$alope" counts
                // as one word here.
                if (!char.IsLetterOrDigit(g[i])) { i++; continue; }

                int debut = i;
                while (i < g.Length && char.IsLetterOrDigit(g[i])) i++;
                // The whole word is checked, so a banned word inside a longer word passes.
                if (Interdit(g.Substring(debut, i - debut))) Masquer(sortie, debut, i);
            }

            // Expressions run on the normalised text too, after single words; a span masked twice
            // simply stays masked.
            foreach (Regex re in Expressions)
                foreach (Match correspondance in re.Matches(g))
                    Masquer(sortie, correspondance.Index, correspondance.Index + correspondance.Length);

            return sortie.ToString();
        }

        private static bool Interdit(string mot)
        {
            if (Mots.Contains(mot) || Pluriel(mot)) return true;
            // « connasssse » est volontaire : on ramène d'abord les répétitions à deux lettres,
            // puis à une seule.
            string a = Raccourcir(mot, 2);
            string b = Raccourcir(mot, 1);
            // No letter repeats at all, so neither reduced form can differ from the word already
            // tested.
            if (b == mot) return false;
            return Mots.Contains(a) || Mots.Contains(b) || Pluriel(a) || Pluriel(b);
        }

        /// <summary>
        /// Strips one final "s" only for words longer than three letters, so "cons" comes from the
        /// list and not from "con".
        /// </summary>
        private static bool Pluriel(string s) => s.Length > 3 && s.EndsWith("s") && Mots.Contains(s.Substring(0, s.Length - 1));

        /// <summary>Limite à <paramref name="max"/> le nombre de lettres consécutives identiques.</summary>
        private static string Raccourcir(string mot, int max)
        {
            StringBuilder b = new StringBuilder(mot.Length);
            int suite = 0;
            for (int i = 0; i < mot.Length; i++)
            {
                // Counts the current run of identical letters: in "connasssse" the run of s
                // reaches 4, and with max 2 only "ss" is kept.
                suite = i > 0 && mot[i] == mot[i - 1] ? suite + 1 : 1;
                if (suite <= max) b.Append(mot[i]);
            }
            return b.ToString();
        }

        /// <summary>Remplace <paramref name="debut"/>–<paramref name="fin"/> par des astérisques.</summary>
        private static void Masquer(StringBuilder sortie, int debut, int fin)
        {
            // La première lettre de chaque mot reste visible.
            bool debutMot = true;
            for (int i = debut; i < fin && i < sortie.Length; i++)
            {
                // '@' and '$' count as letters here because the original text still holds them
                // where g holds 'a' or 's'.
                if (!char.IsLetterOrDigit(sortie[i]) && sortie[i] != '@' && sortie[i] != '$') debutMot = true;
                else if (debutMot) debutMot = false;
                else sortie[i] = '*';
            }
        }

        /// <summary>Ramène un caractère à sa forme standard : accents, chiffres et symboles compris.</summary>
        private static char Normaliser(char c)
        {
            // Lowercased before the switch, so only lowercase accented forms need cases.
            c = char.ToLowerInvariant(c);
            switch (c)
            {
                case '4': case '@': case 'à': case 'á': case 'â': case 'ä': return 'a';
                case '3': case 'è': case 'é': case 'ê': case 'ë': case '€': return 'e';
                case '1': case '!': case '|': case 'í': case 'î': case 'ï': return 'i';
                case '0': case 'ó': case 'ô': case 'ö': return 'o';
                case 'ù': case 'ú': case 'û': case 'ü': return 'u';
                case 'ç': return 'c';
                case 'ÿ': return 'y';
                case '$': case '5': return 's';
                case '7': return 't';
                default: return c;
            }
        }
    }
}
