using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LanmeRex.Reseau
{
    /// <summary>
    /// Une connexion TCP avec son lecteur et son écrivain.
    ///
    /// Tout passe par l'envoi et la réception : le jeu n'écrit jamais directement sur le socket,
    /// ce qui évite qu'une liaison lente ne bloque le rendu ou que deux écritures se mêlent.
    /// </summary>
    public sealed class Liaison
    {
        private readonly TcpClient _client;
        private readonly Stream _flux;
        private int _fermee;

        public bool Fermee => _fermee != 0;

        public Liaison(TcpClient client) : this(client, null) { }

        /// <summary>
        /// <paramref name="flux"/> permet d'encapsuler la connexion — notamment en WebSocket pour
        /// le client navigateur. <paramref name="client"/> garde le rôle du socket sous-jacent.
        /// </summary>
        public Liaison(TcpClient client, Stream flux)
        {
            _client = client;
            // Small game packets go out at once instead of waiting to be grouped.
            _client.NoDelay = true;                    // pas d'attente pour regrouper les petits paquets
            // Détecte une liaison qui meurt sans FIN : sinon Lire() reste bloqué et le salon garde
            // un cheval fantôme — il compte toujours dans le départ auto et en course.
            try { _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
            catch (Exception) { }
            // Without a wrapper, data goes straight through the TCP socket's stream.
            _flux = flux ?? client.GetStream();
        }

        public void Demarrer()
        {
            new Thread(Lire) { IsBackground = true, Name = "Réseau : lecture" }.Start();
            new Thread(Ecrire) { IsBackground = true, Name = "Réseau : écriture" }.Start();
        }

        /// <summary>Messages reçus, en attente d'être traités par le thread principal.</summary>
        public readonly ConcurrentQueue<Message> Recus = new ConcurrentQueue<Message>();
        /// <summary>
        /// Up to 1024 queued packets; beyond that Envoyer cuts instead of growing memory.
        /// </summary>
        private readonly BlockingCollection<byte[]> _envois = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>(), 1024);

        /// <summary>Adresse du pair, renseignée par le serveur. Sur le client, elle reste vide.</summary>
        public string Adresse = "";

        /// <summary>Taille maximale acceptée pour un message entrant. Par défaut, le plafond
        /// général du protocole ; le serveur peut l'abaisser pour une liaison.</summary>
        public int TailleMaxRecue = Protocole.TailleMax;

        /// <summary>Met un paquet prêt en file d'envoi. Une file pleine ferme la liaison.</summary>
        public void Envoyer(byte[] paquet)
        {
            if (Fermee) return;
            try
            {
                // File pleine : le pair ne lit plus ses paquets, on coupe.
                if (!_envois.TryAdd(paquet))
                    Fermer();
            }
            catch (InvalidOperationException) { } // déjà fermée entre-temps
        }

        /// <summary>Ferme la liaison. Réentrance sûre : seul le premier appel agit.</summary>
        public void Fermer()
        {
            // Interlocked so reader, writer and game may call Fermer together; only one does the
            // work.
            if (Interlocked.Exchange(ref _fermee, 1) != 0) return;
            // Ends the consuming loop in Ecrire once the queued packets are written.
            try { _envois.CompleteAdding(); } catch (Exception) { }
            // Closing the socket unblocks a pending Read in Lire.
            try { _client.Close(); } catch (Exception) { }
        }

        private void Lire()
        {
            var entete = new byte[5];
            try
            {
                while (!Fermee)
                {
                    if (!LireExactement(entete, 5)) break;

                    // Length in little-endian, counting the type byte.
                    int longueur = entete[0] | (entete[1] << 8) | (entete[2] << 16) | (entete[3] << 24);
                    // Zero, negative or over-limit lengths cut the connection instead of
                    // allocating.
                    if (longueur < 1 || longueur > TailleMaxRecue) break;

                    // The type byte already sits in the header, so the data is length minus one,
                    // possibly empty.
                    var donnees = new byte[longueur - 1];
                    if (donnees.Length > 0 && !LireExactement(donnees, donnees.Length)) break;

                    Recus.Enqueue(new Message { Type = (TypeMessage)entete[4], Donnees = donnees });
                }
            }
            catch (Exception) { } // liaison coupée : fin normale
            // Whichever way reading stops, the liaison closes and the writer stops too.
            Fermer();
        }

        private bool LireExactement(byte[] tampon, int n)
        {
            int lu = 0;
            while (lu < n)
            {
                int lecture = _flux.Read(tampon, lu, n - lu);
                if (lecture <= 0) return false;
                lu += lecture;
            }
            return true;
        }

        private void Ecrire()
        {
            try
            {
                // Un seul thread écrit sur le flux : les paquets ne se mêlent jamais.
                foreach (var paquet in _envois.GetConsumingEnumerable())
                    _flux.Write(paquet, 0, paquet.Length);
            }
            catch (Exception) { }
            // A write error closes the liaison so the reader stops as well.
            Fermer();
        }
    }
}
