// Stand-in for Unity's UI, event system and web requests (UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Networking): only the members that src/ and the host's part call. No renderer: a Graphic keeps its values.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition;
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private Action _listeners;

            public void AddListener(Action call) => _listeners += call;

            public void RemoveAllListeners() => _listeners = null;

            // The host's click.
            public void Invoke() => _listeners?.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// Real requests: http(s) through HttpClient, file:// from disk. The setting UNITY_URL_REDIRECT,
    /// "prefix=replacement" pairs split by ';', points urls that start with a prefix elsewhere.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient();

        private readonly string _url;
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private Task _task;

        private UnityWebRequest(string url) => _url = url;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public string error { get; private set; }
        public bool isDone => _task != null && _task.IsCompleted;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);
        public static UnityWebRequest Get(Uri uri) => new UnityWebRequest(uri.AbsoluteUri);

        /// <summary>
        /// Unity's SendWebRequest returns an operation that can be yielded on; this one returns
        /// nothing, so only isDone tells when the request has ended.
        /// </summary>
        public void SendWebRequest() => _task = Task.Run(() => Send(Redirect(_url)));

        private static string Redirect(string url)
        {
            foreach (var pair in (Environment.GetEnvironmentVariable("UNITY_URL_REDIRECT") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (url.StartsWith(parts[0], StringComparison.Ordinal))
                    return parts[1] + url.Substring(parts[0].Length);
            }
            return url;
        }

        private async Task Send(string url)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    downloadHandler.data = await File.ReadAllBytesAsync(uri.LocalPath, _abort.Token);
                    return;
                }
                using var response = await s_client.GetAsync(uri, _abort.Token);
                if (!response.IsSuccessStatusCode)
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                else
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync(_abort.Token);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public void Abort() => _abort.Cancel();

        /// <summary>
        /// Empty here; Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(Uri uri) => UnityWebRequest.Get(uri);
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>
        /// Unity decodes the downloaded bytes into an image; this stub keeps the raw bytes, so any
        /// body, image or not, gives a texture.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) => new Texture2D(www.downloadHandler.data);
    }
}
