/*
 * Runs the solo career inside the player in batch mode, each test with its own temporary data
 * folder. The constructor points Lecteur.DossierDonnees at a fresh folder and declares an empty
 * Menu scene before any test starts the player. Dispose quits the player, clears the static
 * Carriere.SansEnregistrement flag and deletes the folder, so neither state nor files carry over
 * to the next test. The tests reset the career through Neuve, then check rewards, records,
 * purchases and the one-time horse rename, both on the shared data object and in carriere.json.
 */
using System;
using System.IO;
using LanmeRex.Jeu;
using LanmeRex.Reseau;
using UnityEngine;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>La carrière solo et la reprise du nom, dans le lecteur, sur un dossier de données à part.</summary>
    [Collection("Lecteur")]
    public sealed class CarriereTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name gives each test instance its own folder, so one test never reads a
        /// file left behind by another.
        /// </summary>
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-carriere-" + Guid.NewGuid().ToString("N"));

        public CarriereTests()
        {
            Lecteur.DossierDonnees = _donnees;
            Lecteur.DeclarerScene("Menu", () => { });
        }

        public void Dispose()
        {
            Lecteur.Quitter();
            Carriere.SansEnregistrement = false;
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }

        /// <summary>
        /// Copies a default DonneesCarriere over the existing object instead of replacing it, so d
        /// stays the very object Carriere updates and every assertion on d sees its changes.
        /// </summary>
        static DonneesCarriere Neuve()
        {
            DonneesCarriere d = Carriere.Donnees;
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(new DonneesCarriere()), d);
            return d;
        }

        string Fichier => Path.Combine(_donnees, "carriere.json");

        [Fact]
        public void LesReglesDeLaCarriere()
        {
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(Carriere).Assembly);
            DonneesCarriere d = Neuve();
            // Place 2 pays 30000, while place 6 and a disqualification pay 0. After these three
            // calls the counts are 3 races, 0 wins, 1 podium (the place 2) and 1 disqualification,
            // with a best of 72.0, the lower of 73.0 and 72.0.
            Assert.Equal(30000, Carriere.InscrireResultat(2, false, 73.0, 120000));
            Assert.Equal(0, Carriere.InscrireResultat(6, false, 72.0, 120000));
            Assert.Equal(0, Carriere.InscrireResultat(1, true, 0, 120000));
            Assert.Equal((3, 0, 1, 1, 72.0f), (d.courses, d.victoires, d.podiums, d.disqualifications, d.meilleureReduction));
            Carriere.InscrireResultat(3, false, 74.0, 1000);
            Assert.Equal(72.0f, d.meilleureReduction);

            // A first legend result is kept. A worse place (4) or a disqualification is refused.
            // The same place with a lower time (204 after 205) is kept, and a better place wins
            // even with a higher time (1 at 210).
            Assert.True(Carriere.InscrireLegende("hiver", 3, false, 205.0));
            Assert.False(Carriere.InscrireLegende("hiver", 4, false, 200.0));
            Assert.False(Carriere.InscrireLegende("hiver", 2, true, 200.0));
            Assert.True(Carriere.InscrireLegende("hiver", 3, false, 204.0));
            Assert.True(Carriere.InscrireLegende("hiver", 1, false, 210.0));
            Carriere.RecordLegende("hiver", out int place, out float temps);
            Assert.Equal((1, 210f), (place, temps));
            Carriere.RecordLegende("jamais", out place, out _);
            Assert.Equal(0, place);

            // A reward of 0 and a server count of -40 both leave the coins at 0, yet the server's
            // list still grants tenues-classiques.
            Carriere.GagnerPieces(0, "podium");
            Carriere.PoserDepuisServeur(-40, new[] { "tenues-classiques" }, 2);
            Assert.Equal(0, d.pieces);
            Assert.True(Carriere.Possede("tenues-classiques"));
            Assert.Equal("Paddock King", Carriere.NomDuCheval(0));
            Assert.Equal(LanmeRex.Simulation.Ecurie.ParIndex(3).Nom, Carriere.NomDuCheval(3));
        }

        [Fact]
        public void UnAchatPrendLePrixUneSeuleFois()
        {
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(Carriere).Assembly);
            DonneesCarriere d = Neuve();
            d.pieces = 250;
            Assert.True(Carriere.Acheter("emojis-fete", 80));
            Assert.True(Emojis.Disponible(11));
            Assert.False(Carriere.Acheter("emojis-fete", 80));
            Assert.False(Carriere.Acheter("motifs-pois", 200));
            Assert.Equal(170, d.pieces);
            // Training costs 120 here: 170 drops to 50 at level 1, and a second try with only 50
            // coins is refused.
            Assert.True(Carriere.Entrainer(120));
            Assert.False(Carriere.Entrainer(120));
            Assert.Equal((50, 1), (d.pieces, d.entrainement));
            d.pieces = 5000; d.entrainement = 12;
            Assert.False(Carriere.Entrainer(120));
            // Reads carriere.json back from disk, which shows the purchase was saved and the
            // refused rebuy added no second entry.
            Assert.Equal(new[] { "emojis-fete" }, JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Fichier)).achats);
        }

        [Fact]
        public void LaRepriseRenommeLeChevalDeLAncienTitreUneFois()
        {
            Directory.CreateDirectory(_donnees);
            File.WriteAllText(Fichier, "{\n    \"nomCheval\": \"LanmeRex\",\n    \"pieces\": 7\n}");
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(Carriere).Assembly);
            Assert.Contains("\"nomCheval\": \"Paddock King\"", File.ReadAllText(Fichier));
            Assert.True(File.Exists(Path.Combine(_donnees, "migration-editeur-3.txt")));

            // The second start reuses the same folder, so the marker file is still there and the
            // horse keeps the name LanmeRex.
            Lecteur.Quitter();
            File.WriteAllText(Fichier, "{\n    \"nomCheval\": \"LanmeRex\"\n}");
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(Carriere).Assembly);
            Assert.Contains("\"nomCheval\": \"LanmeRex\"", File.ReadAllText(Fichier));
        }
    }
}
