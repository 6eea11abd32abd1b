/*
 * Starts the real LanmeRex program in a child process and checks it as a dedicated meeting server.
 * ProgrammeLance launches the built LanmeRex.dll through dotnet, with its configuration directory
 * redirected to a fresh temporary folder. It gathers standard output and error into one list that
 * the tests poll. The first test also starts the accounts service in-process, creates an account
 * for Alice and lets the server run one public race. Alice's client and a tokenless Bob then play
 * that race until it ends, and the test checks the placings, the announcements and the ranked race
 * recorded on Alice's profile. The second test holds the port itself, so the server must fail at
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LanmeRex.Simulation;
using Xunit;
using static LanmeRex.Tests.Aides;

namespace LanmeRex.Tests
{
    /// <summary>Le programme LanmeRex lancé comme on le lance, ses données dans un dossier temporaire.</summary>
    sealed class ProgrammeLance : IDisposable
    {
        /// <summary>
        /// The child process; tests read HasExited and ExitCode on it directly.
        /// </summary>
        public readonly Process Processus;
        /// <summary>
        /// Stdout and stderr lines in the order they arrive; the async handlers run on other
        /// threads, so every access takes the lock.
        /// </summary>
        readonly List<string> _lignes = new List<string>();
        /// <summary>
        /// A unique folder under the temp directory, so parallel runs never share saved data;
        /// Dispose deletes it.
        /// </summary>
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-" + Guid.NewGuid().ToString("N"));

        public ProgrammeLance(params string[] arguments)
        {
            // All three streams are redirected; stdin is never written, so the program cannot
            // block waiting on a console.
            var depart = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            // The DLL is taken from the test output directory, so the build must copy LanmeRex.dll
            // next to the test assembly.
            depart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LanmeRex.dll"));
            foreach (string a in arguments) depart.ArgumentList.Add(a);
            // Points XDG_CONFIG_HOME at the temporary folder, so anything the program saves there
            // lands in the folder Dispose removes.
            depart.Environment["XDG_CONFIG_HOME"] = _donnees;
            Processus = new Process { StartInfo = depart };
            // A null Data marks the end of a stream and is skipped.
            Processus.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lignes) _lignes.Add(e.Data); };
            Processus.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lignes) _lignes.Add(e.Data); };
            Processus.Start();
            // The Begin*ReadLine calls must follow Start; they keep both pipes drained so the
            // child never stalls on a full buffer.
            Processus.BeginOutputReadLine();
            Processus.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while new lines keep arriving.
        /// </summary>
        public string[] Lignes { get { lock (_lignes) return _lignes.ToArray(); } }

        /// <summary>
        /// Also stops as soon as the process exits, so a crash ends the wait early; callers check
        /// HasExited themselves afterwards. Jusqua polls within a 30-second limit.
        /// </summary>
        public void AttendreLigne(string texte) =>
            Jusqua(() => Lignes.Any(l => l.Contains(texte)) || Processus.HasExited, 30);

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, including anything the program started.
            if (!Processus.HasExited) Processus.Kill(true);
            // Waits for exit and for the async readers before the folder is deleted, so the
            // program is no longer using its files.
            Processus.WaitForExit();
            Processus.Dispose();
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }
    }

    /// <summary>Le serveur de réunion dédié : le programme lancé avec -batchmode -nographics -serveur.</summary>
    public class ServeurDedieTests
    {
        /// <summary>Une requête au stand-in du service des comptes, comme le jeu la fait ; rend la réponse.</summary>
        static string Compte(string adresse, string action, string corps)
        {
            // A fresh HttpClient for each call; the body is returned whatever the status code, and
            // .Result blocks the test thread.
            using var http = new System.Net.Http.HttpClient();
            return http.PostAsync(adresse + action, new System.Net.Http.StringContent(corps, System.Text.Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void LeServeurDedieSertUneReunionDEssaiAUnClientDuJeu()
        {
            // Le service des comptes reçoit les courses des réunions publiques : la note et le placement des joueurs.
            var service = new ServeurCompte.ServiceCompte();
            // Two free ports: one for the game server, one for the accounts service running inside
            // the test.
            int port = PortLibre(), portComptes = PortLibre();
            service.Demarrer(portComptes);
            try
            {
                string comptes = "http://127.0.0.1:" + portComptes + "/";
                // Only Alice gets an account token; Bob later connects with an empty one.
                string jeton = System.Text.Json.JsonDocument.Parse(Compte(comptes, "creer", "{\"Pseudo\":\"Alice\",\"Pays\":\"FR\"}")).RootElement.GetProperty("Jeton").GetString();
                // -distance-test 200 must match the 200 m checked below, and -compte sends results
                // to the in-process service.
                using var programme = new ProgrammeLance("-batchmode", "-nographics", "-serveur", "-port", port.ToString(), "-local", "-distance-test", "200", "-compte", comptes);
                programme.AttendreLigne("[serveur] réservé à cet appareil, courses d'essai sur 200 m");
                // Passes every captured line as the failure message, so a startup crash shows its
                // output.
                Assert.False(programme.Processus.HasExited, string.Join("\n", programme.Lignes));

                using JoueurEssai alice = new JoueurEssai(port, "Alice", jeton), bob = new JoueurEssai(port, "Bob");
                // Alice creates the meeting; once her Salon arrives, its Code lets Bob join.
                alice.Client.Creer(1);
                alice.Attendre(() => alice.Salon != null);
                bob.Client.Rejoindre(alice.Salon.Code);
                alice.Attendre(() => alice.Salon.Engages.Count == 2);
                alice.Client.Lancer();
                alice.Attendre(() => alice.Course != null);
                Assert.Equal(200, alice.Course.Distance);
                // Les deux drivers retiennent leur cheval d'un bout à l'autre : l'un au moins arrive sans faute.
                foreach (JoueurEssai j in new[] { alice, bob }) j.Client.Commander(new CommandeDriver { Retenir = true });
                // Gives each client up to 120 s, much longer than the 10 s default, for the whole
                // race to be run.
                foreach (JoueurEssai j in new[] { alice, bob }) j.Attendre(() => j.Salon.Etat == EtatReunion.Terminee, 120);
                // Every entrant gets a placing between 1 and the number of starters in the race.
                Assert.All(alice.Salon.Engages, e => Assert.InRange(e.DernierePlace, 1, alice.Course.Partants.Count));
                // Chacun n'entend que l'annonce de sa propre arrivée ; la première course du parcours en fait le record.
                foreach (JoueurEssai j in new[] { alice, bob })
                    Assert.Equal(j.Salon.Trouver(j.Id).DernierDisqualifie ? 0 : 1, j.Annonces.Count(a => a.StartsWith("Au poteau")));
                // The winner is the best-placed entrant who was not disqualified; the record line
                // must name that driver and the horse name "Crin de " + pseudo that JoueurEssai
                // sends.
                Engage premier = alice.Salon.Engages.Where(e => !e.DernierDisqualifie).OrderBy(e => e.DernierePlace).First();
                Assert.Single(alice.Annonces, a => a.StartsWith("Record de la piste ! " + premier.Pseudo + " et Crin de " + premier.Pseudo + " en "));
                // Polls Alice's profile until it shows one ranked race; the program reports the
                // result asynchronously.
                Jusqua(() => Compte(comptes, "profil", "{\"Jeton\":\"" + jeton + "\"}").Contains("\"CoursesClassees\":1"));
                Assert.False(programme.Processus.HasExited);
            }
            finally { service.Arreter(); }
        }

        [Fact]
        public void UnPortDejaPrisTermineLeServeurAvecLeCode1()
        {
            // Port 0 makes the OS pick a free port, which this listener then holds for the whole
            // test.
            var occupant = new TcpListener(IPAddress.Loopback, 0);
            occupant.Start();
            try
            {
                int port = ((IPEndPoint)occupant.LocalEndpoint).Port;
                using var programme = new ProgrammeLance("-batchmode", "-nographics", "-serveur", "-port", port.ToString(), "-local");
                // Waits at most 30 s for the program to give up.
                Assert.True(programme.Processus.WaitForExit(30000));
                // The call with no timeout also waits for the async output readers to finish, so
                // the final error line is in Lignes before it is checked.
                programme.Processus.WaitForExit();
                Assert.Equal(1, programme.Processus.ExitCode);
                Assert.Contains(programme.Lignes, l => l.StartsWith("[serveur] impossible d'ouvrir le port " + port));
            }
            finally { occupant.Stop(); }
        }
    }
}
