using System.IO;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Reprend les sauvegardes laissées sous les anciennes identités du jeu (éditeur et titre) :
    /// le dossier des données utilisateur dérive de l'éditeur et du titre, et les changer livrerait
    /// un jeu vierge sans cela. Les préférences gardées au registre sont copiées aussi.
    /// </summary>
    public static class MigrationNom
    {
        public const string AncienNom = "LanmeRex";
        public const string NomChevalParDefaut = "Paddock King";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AuDemarrage()
        {
            try
            {
                string courant = Application.persistentDataPath;
                // This marker file makes the migration run once; deleting it runs the whole
                // migration again.
                string indicateur = Path.Combine(courant, "migration-editeur-3.txt");
                if (File.Exists(indicateur))
                    return;

                Directory.CreateDirectory(courant);
                string cible = Path.Combine(courant, "carriere.json");
                DirectoryInfo racine = Directory.GetParent(courant); // …\AppData\LocalLow
                DirectoryInfo appData = racine?.Parent ?? null;      // …\AppData
                // Each row is an earlier company and product name pair, which together name the
                // old data folder under AppData.
                string[,] generations = {
                    { AncienNom, AncienNom },
                    { "Quaviren Consulting", "Paddock Kings" },
                    { "PELTANEX", "Paddock Kings" },
                };

                // Quelle génération a des données, et laquelle les a écrites en dernier.
                string meilleure = File.Exists(cible) ? cible : null;
                // Stays -1 when the current save is already the newest or no older one exists; the
                // registry copy is then skipped.
                int generation = -1;
                if (appData != null)
                {
                    for (int i = 0; i < generations.GetLength(0); i++)
                    {
                        string fichier = Path.Combine(appData.FullName, generations[i, 0], generations[i, 1], "carriere.json");
                        // A folder with the same path as the current one is skipped, so the save
                        // is never copied onto itself; otherwise the most recently written save
                        // wins.
                        if (File.Exists(fichier) && Path.GetFullPath(fichier) != Path.GetFullPath(cible)
                            && (meilleure == null || File.GetLastWriteTimeUtc(fichier) > File.GetLastWriteTimeUtc(meilleure)))
                        {
                            meilleure = fichier;
                            generation = i;
                        }
                    }
                }
                if (meilleure != null && meilleure != cible)
                    File.Copy(meilleure, cible, true);

                // Le cheval nommé d'après l'ancien titre prend le nom par défaut.
                if (File.Exists(cible))
                {
                    string texte = File.ReadAllText(cible);
                    // Only the exact text "nomCheval": "LanmeRex", with that spacing, is
                    // replaced.
                    string retouche = texte.Replace($"\"nomCheval\": \"{AncienNom}\"", $"\"nomCheval\": \"{NomChevalParDefaut}\"");
                    if (retouche != texte)
                        File.WriteAllText(cible, retouche);
                }

                // Les préférences rangées au registre sous l'ancienne identité sont copiées sous
                // la nouvelle.
                if (generation >= 0)
                {
                    // No copy is made when the old identity and the current one are the same.
                    if (Application.companyName != generations[generation, 0] || Application.productName != generations[generation, 1])
                    {
                        var copie = new System.Diagnostics.ProcessStartInfo("reg.exe",
                            $"copy \"HKCU\\Software\\{generations[generation, 0]}\\{generations[generation, 1]}\" \"HKCU\\Software\\{Application.companyName}\\{Application.productName}\" /s /f")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                        };
                        using var processus = System.Diagnostics.Process.Start(copie);
                        // Waits at most four seconds so a stuck reg.exe cannot block the start of
                        // the game.
                        processus?.WaitForExit(4000);
                    }
                }

                // Any exception above skips this line, so a failed migration is tried again at the
                // next start.
                File.WriteAllText(indicateur, System.DateTime.UtcNow.ToString("u"));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Reprise des sauvegardes de {AncienNom} impossible : {e.Message}");
            }
        }
    }
}
