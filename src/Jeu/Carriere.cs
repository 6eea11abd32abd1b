using System;
using System.Globalization;
using System.IO;
using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La carrière solo gardée sur l'appareil : gains, courses, pièces, achats, records des
    /// légendes. Lue au premier usage dans <c>carriere.json</c> (dossier des données), écrite
    /// par <see cref="Enregistrer"/>.
    /// </summary>
    public static class Carriere
    {
        const string Fichier = "carriere.json";
        /// <summary>Rappel, dans les préférences, d'une carrière écrite mais pas encore envoyée au compte.</summary>
        const string CleARenvoyer = "carriere.arenvoyer";
        /// <summary>Séances au plus, comme l'article « entrainement » de la boutique.</summary>
        const int EntrainementMaximum = 12;

        static DonneesCarriere _donnees;

        public static DonneesCarriere Donnees
        {
            get
            {
                if (_donnees == null) Charger();
                return _donnees;
            }
        }

        /// <summary>Vrai pendant les mesures et les vérifications : rien n'est écrit.</summary>
        public static bool SansEnregistrement { get; set; }

        /// <summary>La carrière a changé depuis son dernier envoi au compte ; rien à envoyer pendant les mesures et les vérifications.</summary>
        public static bool ARenvoyer
        {
            get => !SansEnregistrement && PlayerPrefs.GetInt(CleARenvoyer, 0) != 0;
            set => PlayerPrefs.SetInt(CleARenvoyer, value ? 1 : 0);
        }

        public static int DernierGain { get; private set; }
        /// <summary>Time.unscaledTime du dernier gain de pièces.</summary>
        public static float DernierGainA { get; private set; } = -100f;
        public static string DerniereRaison { get; private set; } = "";

        static string Chemin => Path.Combine(Application.persistentDataPath, Fichier);

        static void Charger()
        {
            try
            {
                if (File.Exists(Chemin)) _donnees = JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Chemin));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Carrière illisible : " + e.Message);
            }
            if (_donnees == null) _donnees = new DonneesCarriere();
        }

        public static void Enregistrer()
        {
            if (SansEnregistrement || _donnees == null) return;
            string json = JsonUtility.ToJson(_donnees, true);
            // Une carrière inchangée n'est ni réécrite ni renvoyée.
            if (File.Exists(Chemin) && File.ReadAllText(Chemin) == json) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(Chemin, json);
            ARenvoyer = true;
        }

        public static string Euros(long montant) =>
            montant.ToString("N0", CultureInfo.GetCultureInfo("fr-FR")) + " €";

        public static string Reduction(double secondesParKm) => SeanceCourse.Reduction(secondesParKm);

        /// <summary>Le cheval de cet index : 255 le cheval tiré au sort, 254 celui du catalogue,
        /// sinon l'écurie.</summary>
        public static ChevalEcurie Cheval(int index) =>
            index == Ecurie.IndexTirage ? Ecurie.Tirer(Donnees.graineTirage)
            : index == Catalogue.Index ? Catalogue.Cheval(Donnees.graineTirage) : Ecurie.ParIndex(index);

        /// <summary>Le cheval de la maison (index 0) porte le nom que le joueur lui a donné.</summary>
        public static string NomDuCheval(int index) => index == 0 ? Donnees.nomCheval : Cheval(index).Nom;

        public static int NouvelleGraine() => UnityEngine.Random.Range(1, int.MaxValue);

        public static bool Possede(string article) => Array.IndexOf(Donnees.achats ?? new string[0], article) >= 0;

        /// <summary>Achat local avec les pièces : refusé s'il en manque ou si l'article est déjà là.</summary>
        public static bool Acheter(string article, int prix)
        {
            DonneesCarriere d = Donnees;
            if (Possede(article) || d.pieces < prix) return false;
            d.pieces -= prix;
            d.achats = Ajouter(d.achats, article);
            Enregistrer();
            return true;
        }

        /// <summary>Une séance d'entraînement : refusée s'il manque des pièces ou au maximum.</summary>
        public static bool Entrainer(int prix)
        {
            DonneesCarriere d = Donnees;
            if (d.entrainement >= EntrainementMaximum || d.pieces < prix) return false;
            d.pieces -= prix;
            d.entrainement++;
            Enregistrer();
            return true;
        }

        /// <summary>Le compte fait foi : pièces, achats et entraînement en reviennent.</summary>
        public static void PoserDepuisServeur(int pieces, string[] achats, int entrainement)
        {
            DonneesCarriere d = Donnees;
            d.pieces = Math.Max(0, pieces);
            d.achats = achats ?? new string[0];
            d.entrainement = entrainement;
            Enregistrer();
        }

        /// <summary>Inscrit une course solo ; rend le gain, la part de l'allocation selon la place.</summary>
        public static long InscrireResultat(int place, bool disqualifie, double chrono, long allocation)
        {
            DonneesCarriere d = Donnees;
            d.courses++;
            if (disqualifie) d.disqualifications++;
            else
            {
                if (place == 1) d.victoires++;
                if (place >= 1 && place <= 3) d.podiums++;
                if (chrono > 0 && (d.meilleureReduction <= 0 || chrono < d.meilleureReduction)) d.meilleureReduction = (float)chrono;
            }
            long gain = Reunion.Gain(place, disqualifie, allocation);
            d.argent += gain;
            return gain;
        }

        /// <summary>Garde le record d'une légende : meilleure place, puis meilleur temps. Vrai
        /// pour un nouveau record.</summary>
        public static bool InscrireLegende(string id, int place, bool disqualifie, double fini)
        {
            if (disqualifie || place <= 0 || string.IsNullOrEmpty(id)) return false;
            DonneesCarriere d = Donnees;
            float temps = fini > 0 && fini < 1e8 ? (float)fini : 0f;
            int i = Array.IndexOf(d.legendes, id);
            if (i < 0)
            {
                d.legendes = Ajouter(d.legendes, id);
                d.legendesPlace = Ajouter(d.legendesPlace, place);
                d.legendesTemps = Ajouter(d.legendesTemps, temps);
                return true;
            }
            bool mieux = place < d.legendesPlace[i]
                || (place == d.legendesPlace[i] && temps > 0 && (d.legendesTemps[i] <= 0 || temps < d.legendesTemps[i]));
            if (!mieux) return false;
            d.legendesPlace[i] = place;
            d.legendesTemps[i] = temps;
            return true;
        }

        /// <summary>Le record du joueur sur une légende ; place 0 si elle n'a pas été courue.</summary>
        public static void RecordLegende(string id, out int place, out float temps)
        {
            DonneesCarriere d = Donnees;
            int i = Array.IndexOf(d.legendes, id);
            place = i >= 0 && i < d.legendesPlace.Length ? d.legendesPlace[i] : 0;
            temps = i >= 0 && i < d.legendesTemps.Length ? d.legendesTemps[i] : 0f;
        }

        /// <summary>Des pièces gagnées, avec leur raison pour le bandeau de la course.</summary>
        public static void GagnerPieces(int pieces, string raison)
        {
            if (pieces <= 0) return;
            Donnees.pieces += pieces;
            DernierGain = pieces;
            DernierGainA = Time.unscaledTime;
            DerniereRaison = raison;
            Enregistrer();
        }

        static T[] Ajouter<T>(T[] tableau, T valeur)
        {
            tableau = tableau ?? new T[0];
            Array.Resize(ref tableau, tableau.Length + 1);
            tableau[tableau.Length - 1] = valeur;
            return tableau;
        }
    }
}
