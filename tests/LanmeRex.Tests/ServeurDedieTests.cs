using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LanmeRex.Simulation;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>Le programme LanmeRex lancé comme on le lance, ses données dans un dossier temporaire.</summary>
    sealed class ProgrammeLance : IDisposable
    {
        public readonly Process Processus;
        readonly List<string> _lignes = new List<string>();
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-" + Guid.NewGuid().ToString("N"));

        public ProgrammeLance(params string[] arguments)
        {
            var depart = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            depart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LanmeRex.dll"));
            foreach (string a in arguments) depart.ArgumentList.Add(a);
            depart.Environment["XDG_CONFIG_HOME"] = _donnees;
            Processus = new Process { StartInfo = depart };
            Processus.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lignes) _lignes.Add(e.Data); };
            Processus.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lignes) _lignes.Add(e.Data); };
            Processus.Start();
            Processus.BeginOutputReadLine();
            Processus.BeginErrorReadLine();
        }

        public string[] Lignes { get { lock (_lignes) return _lignes.ToArray(); } }

        public void AttendreLigne(string texte) =>
            JoueurEssai.Jusqua(() => Lignes.Any(l => l.Contains(texte)) || Processus.HasExited, 30);

        public void Dispose()
        {
            if (!Processus.HasExited) Processus.Kill(true);
            Processus.WaitForExit();
            Processus.Dispose();
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }
    }

    /// <summary>Le serveur de réunion dédié : le programme lancé avec -batchmode -nographics -serveur.</summary>
    public class ServeurDedieTests
    {
        internal static int PortLibre()
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return port;
        }

        [Fact]
        public void LeServeurDedieSertUneReunionDEssaiAUnClientDuJeu()
        {
            int port = PortLibre();
            using var programme = new ProgrammeLance("-batchmode", "-nographics", "-serveur", "-port", port.ToString(), "-local", "-distance-test", "200");
            programme.AttendreLigne("[serveur] réservé à cet appareil, courses d'essai sur 200 m");
            Assert.False(programme.Processus.HasExited, string.Join("\n", programme.Lignes));

            using var alice = new JoueurEssai(port, "Alice");
            alice.Client.Creer(1);
            alice.Attendre(() => alice.Salon != null);
            alice.Client.Lancer();
            alice.Attendre(() => alice.Course != null);
            Assert.Equal(200, alice.Course.Distance);
            alice.Attendre(() => alice.Salon.Etat == EtatReunion.Terminee, 120);
            Assert.InRange(alice.Salon.Trouver(alice.Id).DernierePlace, 1, alice.Course.Partants.Count);
            Assert.False(programme.Processus.HasExited);
        }

        [Fact]
        public void UnPortDejaPrisTermineLeServeurAvecLeCode1()
        {
            var occupant = new TcpListener(IPAddress.Loopback, 0);
            occupant.Start();
            try
            {
                int port = ((IPEndPoint)occupant.LocalEndpoint).Port;
                using var programme = new ProgrammeLance("-batchmode", "-nographics", "-serveur", "-port", port.ToString(), "-local");
                Assert.True(programme.Processus.WaitForExit(30000));
                programme.Processus.WaitForExit();
                Assert.Equal(1, programme.Processus.ExitCode);
                Assert.Contains(programme.Lignes, l => l.StartsWith("[serveur] impossible d'ouvrir le port " + port));
            }
            finally { occupant.Stop(); }
        }
    }
}
