// Tient lieu du moteur Unity (stand-in) : les requêtes web. Une requête part par le HttpClient de
// .NET ; son opération est faite quand l'appel HTTP se termine, et la coroutine qui l'attend reprend
// à la trame suivante.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub lacks; here any failed send
        /// or read, a timeout included, gives ConnectionError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly string _url, _methode, _type;
        readonly byte[] _corps;

        internal UnityWebRequest(string url, string methode, byte[] corps = null, string type = null)
        {
            _url = url;
            _methode = methode;
            _corps = corps;
            _type = type;
        }

        /// <summary>Secondes avant d'abandonner ; 0 : pas de limite.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST", Encoding.UTF8.GetBytes(postData ?? ""), contentType);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            _ = Envoyer(operation);
            return operation;
        }

        async Task Envoyer(UnityWebRequestAsyncOperation operation)
        {
            using var delai = new CancellationTokenSource();
            if (timeout > 0) delai.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_methode), _url);
                if (_corps != null)
                {
                    message.Content = new ByteArrayContent(_corps);
                    if (_type != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(_type);
                }
                using HttpResponseMessage reponse = await Client.SendAsync(message, delai.Token);
                responseCode = (long)reponse.StatusCode;
                downloadHandler.Donnees = await reponse.Content.ReadAsByteArrayAsync(delai.Token);
                result = reponse.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            Thread.MemoryBarrier();
            operation.Terminer();
        }

        /// <summary>
        /// The body is empty, unlike Unity's Dispose, which aborts the request and frees it; here
        /// the HTTP call goes on and still completes its operation.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler
    {
        internal byte[] Donnees;

        public string text => Donnees == null ? "" : Encoding.UTF8.GetString(Donnees);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }
}
