using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace LanmeRex.Tests
{
    /// <summary>Ce que les essais partagent : un port libre, l'attente d'une condition, l'écran.</summary>
    static class Aides
    {
        /// <summary>Un port de la boucle locale que rien n'écoute.</summary>
        public static int PortLibre()
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return port;
        }

        /// <summary>Attend la condition, au plus tant de secondes ; en vain, l'essai échoue.</summary>
        public static void Jusqua(Func<bool> condition, double secondes = 20)
        {
            DateTime limite = DateTime.UtcNow.AddSeconds(secondes);
            while (!condition())
            {
                if (DateTime.UtcNow > limite) throw new TimeoutException("attendu en " + secondes + " s, en vain");
                Thread.Sleep(2);
            }
        }

        /// <summary>Le lecteur joue ses trames jusqu'à la condition ; en vain, l'essai échoue sur ce que montre l'écran.</summary>
        public static void Jouer(Func<bool> condition, double secondes = 20)
        {
            try { Jusqua(() => { Lecteur.Trames(1); return condition(); }, secondes); }
            catch (TimeoutException) { throw new TimeoutException("en vain, l'écran montre :\n" + Texte()); }
        }

        /// <summary>Ce que « ecran » écrit, ligne par ligne.</summary>
        public static List<string> Ecran() =>
            JeuDemarre.Console("ecran").Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        /// <summary>Ce que « ecran » écrit, d'un bloc.</summary>
        public static string Texte() => string.Join("\n", Ecran());
    }
}
