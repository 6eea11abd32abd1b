using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LanmeRex.Reseau
{
    /// <summary>
    /// Une connexion WebSocket, vue comme un flux ordinaire par le reste du serveur.
    ///
    /// La poignée de main est conduite ici, suivie du découpage en trames RFC 6455. Une fois
    /// établie, la connexion se lit et s'écrit comme n'importe quel flux : <see cref="Liaison"/>
    /// demande ses paquets un à un, exactement comme sur le réseau brut.
    /// </summary>
    public sealed class FluxWebSocket : Stream
    {
        /// <summary>Constante de la RFC 6455, 4.2.2 : complète la clé avant hachage.</summary>
        private const string Magie = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly NetworkStream _flux;
        private readonly int _tailleMax;
        private readonly object _verrouEcriture = new object();
        /// <summary>
        /// Eight bytes: the largest extended length; shared by the header reads, so only one thread
        /// may read.
        /// </summary>
        private readonly byte[] _entete = new byte[8];
        private readonly byte[] _masque = new byte[4];
        private long _resteTrame;
        private int _positionMasque;
        private bool _masquee;
        private bool _fin;

        private FluxWebSocket(NetworkStream flux, int tailleMax) { _flux = flux; _tailleMax = tailleMax; }

        /// <summary>
        /// Conduit la poignée de main de <paramref name="client"/> et renvoie la connexion prête, ou
        /// <c>null</c> si ce n'était pas une WebSocket ou si elle a été avortée. <paramref name="adresse"/>
        /// reçoit l'IP d'origine lorsqu'un relais local la transmet dans X-Real-IP, pour le
        /// bannissement et les limites par adresse — sans quoi la liaison serait vue venant du
        /// relais, et partagerait un seul compteur entre tous ses joueurs.
        /// </summary>
        public static FluxWebSocket Accepter(TcpClient client, int tailleMax, ref string adresse)
        {
            NetworkStream flux = client.GetStream();

            // Les en-têtes tiennent en quelques centaines d'octets. Au-delà d'un plafond on interrompt
            // plutôt que de tamponner indéfiniment un pair qui ne finit jamais sa demande.
            byte[] tampon = new byte[8192];
            int longueur = 0;
            while (true)
            {
                // An 8192-byte header that still has no blank line is abandoned without any reply.
                if (longueur >= tampon.Length) return null;
                // Read one byte at a time so nothing beyond the blank line is consumed; the first
                // frame may follow at once.
                int lu = flux.Read(tampon, longueur, 1);
                if (lu <= 0) return null;
                longueur += lu;
                // Stops on the CR LF CR LF that closes the HTTP headers.
                if (longueur >= 4
                    && tampon[longueur - 4] == 13 && tampon[longueur - 3] == 10
                    && tampon[longueur - 2] == 13 && tampon[longueur - 1] == 10) break;
            }

            string cle = null;
            string ip = null;
            bool websocket = false;
            foreach (string ligne in Encoding.ASCII.GetString(tampon, 0, longueur).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int sep = ligne.IndexOf(':');
                if (sep <= 0) continue;
                // Header names compared in lowercase because HTTP names ignore case.
                string nom = ligne.Substring(0, sep).Trim().ToLowerInvariant();
                string valeur = ligne.Substring(sep + 1).Trim();
                if (nom == "sec-websocket-key") cle = valeur;
                else if (nom == "upgrade") websocket = valeur.Equals("websocket", System.StringComparison.OrdinalIgnoreCase);
                else if (nom == "x-real-ip") ip = valeur;
            }

            if (!websocket || string.IsNullOrEmpty(cle))
            {
                byte[] refus = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                flux.Write(refus, 0, refus.Length);
                return null;
            }

            string hachage;
            // Sec-WebSocket-Accept = Base64(SHA-1(key + GUID)), as required by RFC 6455.
            using (SHA1 sha = SHA1.Create()) hachage = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(cle + Magie)));

            byte[] reponse = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + hachage + "\r\n\r\n");
            flux.Write(reponse, 0, reponse.Length);

            // X-Real-IP is only honoured when the socket itself comes from loopback, so a remote
            // client cannot set its own address.
            if (!string.IsNullOrEmpty(ip) && (adresse == "127.0.0.1" || adresse == "::1" || adresse == "::ffff:127.0.0.1"))
                adresse = ip;

            return new FluxWebSocket(flux, tailleMax);
        }

        /// <summary>Rend les données utiles des trames reçues, démasquées.</summary>
        public override int Read(byte[] tampon, int decalage, int nombre)
        {
            // Loops while control frames are handled in LireEnTete; only a data frame or the end
            // leaves the loop.
            while (_resteTrame == 0)
            {
                if (_fin) return 0;
                if (!LireEnTete()) { _fin = true; return 0; }
            }

            // Never reads beyond the current frame, so the next header is not consumed as data.
            int lu = _flux.Read(tampon, decalage, (int)System.Math.Min(nombre, _resteTrame));
            if (lu <= 0) { _fin = true; return 0; }

            if (_masquee)
                for (int i = 0; i < lu; i++) tampon[decalage + i] ^= _masque[_positionMasque++ & 3];

            _resteTrame -= lu;
            return lu;
        }

        /// <summary>
        /// RFC 6455, 5.2. Le masque couvre aussi les trames de contrôle.
        /// Une trame surdimensionnée ferait déborder la mémoire avant même d'être jugée : elle coupe.
        /// </summary>
        private bool LireEnTete()
        {
            if (!Exactement(_entete, 2)) return false;

            int code = _entete[0] & 0x0F;
            _masquee = (_entete[1] & 0x80) != 0;
            // Seven-bit length; 126 and 127 announce 16- and 64-bit lengths.
            long longueur = _entete[1] & 0x7F;
            if (longueur == 126)
            {
                if (!Exactement(_entete, 2)) return false;
                longueur = _entete[0] << 8 | _entete[1];
            }
            else if (longueur == 127)
            {
                if (!Exactement(_entete, 8)) return false;
                longueur = 0;
                // A 64-bit length with its top bit set turns negative and is refused by the check
                // below.
                for (int i = 0; i < 8; i++) longueur = longueur << 8 | _entete[i];
            }

            // Une trame plus grande que ce que la liaison accepterait coupe la connexion,
            // à une petite marge près.
            if (longueur < 0 || longueur > _tailleMax + 16) return false;
            if (_masquee && !Exactement(_masque, 4)) return false;
            _positionMasque = 0;

            // Continuation (0x0) and binary (0x2) frames both pass through as the same stream;
            // text frames end the connection.
            if (code == 0x0 || code == 0x2) { _resteTrame = longueur; return true; }

            // Ping, pong, fermeture : traitées ici, elles ne remontent jamais jusqu'au serveur.
            if (code != 0x8 && code != 0x9 && code != 0xA || longueur > 125) return false;
            byte[] donnees = new byte[longueur];
            if (!Exactement(donnees, donnees.Length)) return false;
            if (_masquee) for (int i = 0; i < donnees.Length; i++) donnees[i] ^= _masque[i & 3];

            if (code == 0x8)
            {
                // Only the close code, at most 2 bytes, is echoed; failure to reply does not stop
                // the close.
                try { EcrireTrame(0x8, donnees, 0, System.Math.Min(donnees.Length, 2)); } catch (System.Exception) { }
                return false;
            }
            // A pong echoes the ping payload; a pong received is simply dropped.
            if (code == 0x9) EcrireTrame(0xA, donnees, 0, donnees.Length);
            return true;
        }

        private bool Exactement(byte[] tampon, int n)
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

        /// <summary>Les trames émises ici vont au navigateur : jamais masquées.</summary>
        public override void Write(byte[] tampon, int decalage, int nombre) => EcrireTrame(0x2, tampon, decalage, nombre);

        private void EcrireTrame(int code, byte[] tampon, int decalage, int nombre)
        {
            // Header size follows the payload: under 126 bytes gives 2, up to 65535 gives 4, more
            // gives 10. A 300-byte packet: 81 7E 01 2C.
            int enTete = nombre < 126 ? 2 : nombre <= 65535 ? 4 : 10;
            byte[] trame = new byte[enTete + nombre];
            trame[0] = (byte)(0x80 | code);
            if (enTete == 2) trame[1] = (byte)nombre;
            else if (enTete == 4)
            {
                trame[1] = 126;
                trame[2] = (byte)(nombre >> 8);
                trame[3] = (byte)nombre;
            }
            else
            {
                trame[1] = 127;
                for (int i = 0; i < 8; i++) trame[2 + i] = (byte)((long)nombre >> (56 - 8 * i));
            }
            System.Buffer.BlockCopy(tampon, decalage, trame, enTete, nombre);

            // Données et réponses de contrôle partagent l'écriture : une trame ne doit jamais circuler à demi.
            lock (_verrouEcriture) _flux.Write(trame, 0, trame.Length);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new System.NotSupportedException();
        public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
        public override void SetLength(long value) => throw new System.NotSupportedException();
    }
}
