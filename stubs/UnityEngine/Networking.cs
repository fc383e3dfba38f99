// A plain stand-in for the Unity engine's web requests (UnityEngine.Networking), done for real
// with HttpClient. The game's portal (https://game-portal.example/) is reached at GAME_PORTAL_URL;
// without it there is no network. A file:// address reads the local file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        const string Portal = "https://game-portal.example/";
        static readonly HttpClient client = new HttpClient();
        readonly string url;
        readonly HttpMethod method;
        readonly HttpContent content;
        volatile bool done;
        volatile float progress;

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public bool isDone => done;
        public float downloadProgress => progress;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, HttpMethod method, HttpContent content = null)
        {
            this.url = url;
            this.method = method;
            this.content = content;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get);

        public static UnityWebRequest Post(string uri, WWWForm form)
            => new UnityWebRequest(uri, HttpMethod.Post, new FormUrlEncodedContent(form.fields));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Interlocked.Increment(ref Engine.requestsInFlight);
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Send()
        {
            try
            {
                byte[] data;
                if (url.StartsWith("file://"))
                {
                    data = File.ReadAllBytes("/" + url.Substring("file://".Length).TrimStart('/'));
                }
                else
                {
                    string portal = Environment.GetEnvironmentVariable("GAME_PORTAL_URL");
                    string target = url.StartsWith(Portal) && !string.IsNullOrEmpty(portal)
                        ? portal.TrimEnd('/') + "/" + url.Substring(Portal.Length) : url;
                    if (target.StartsWith(Portal)) throw new HttpRequestException("Cannot resolve destination host");
                    using var request = new HttpRequestMessage(method, target) { Content = content };
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    if (!response.IsSuccessStatusCode)
                    {
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        // The body of an error response is not read, so downloadHandler stays
                        // empty, whereas Unity still downloads it.
                        result = Result.ProtocolError;
                        return;
                    }
                    long length = response.Content.Headers.ContentLength ?? 0;
                    using var body = await response.Content.ReadAsStreamAsync();
                    var buffer = new MemoryStream();
                    var chunk = new byte[16384];
                    int read;
                    while ((read = await body.ReadAsync(chunk)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        if (length > 0) progress = (float)buffer.Length / length;
                    }
                    data = buffer.ToArray();
                }
                downloadHandler.Receive(data);
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                progress = 1f;
                done = true;
                Interlocked.Decrement(ref Engine.requestsInFlight);
            }
        }

        /// <summary>
        /// Disposing does nothing here, whereas in Unity it frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public virtual string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        internal virtual void Receive(byte[] bytes) => data = bytes;
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        /// <summary>
        /// The file is written once the whole body has arrived, not while downloading as in Unity.
        /// </summary>
        internal override void Receive(byte[] bytes) => File.WriteAllBytes(path, bytes);
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip clip;
        /// <summary>
        /// The bytes are kept as they came, without decoding, and the audio type given to
        /// GetAudioClip is ignored; Unity decodes them into samples.
        /// </summary>
        internal override void Receive(byte[] bytes) => clip = new AudioClip { data = bytes };
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, HttpMethod.Get) { downloadHandler = new DownloadHandlerAudioClip() };
    }
}
