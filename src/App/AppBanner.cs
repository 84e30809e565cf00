using BrinoNia.Launcher.Runtime.Interfaces;
using BrinoNia.Launcher.Runtime.Utilities;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BrinoNia.Launcher.Runtime.App
{
    [RequireComponent(typeof(RawImage), typeof(Button))]
    internal class AppBanner : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Button button;
        [SerializeField] private RawImage image;
        [SerializeField] private AppDiscount appDiscount;
        [SerializeField] private float X_scale = 1.09f, Y_scale = 1.19f;
        [SerializeField] private float animSpeed = 1.0f;

        private Coroutine _zoomInCoroutine;
        private Coroutine _zoomOutCoroutine;

        private string _gameId;
        private App _app;
        private string _path;
        private IAnalytics _analytics;
        private ISteamworksProvider _steamworksProvider;

        public struct App
        {
            public readonly string AppId;
            public readonly string SteamId;

            public App(string appId, string steamId)
            {
                AppId = appId;
                SteamId = steamId;
            }
        }

        private void Awake()
        {
            Validate();
            image.enabled = false;
        }

        internal void Initialize(string gameId,
            App app, IAnalytics analytics, ISteamworksProvider steamworksProvider, string url)
        {
            _gameId = gameId;
            _app = app;
            _analytics = analytics;
            _steamworksProvider = steamworksProvider;
            _path = string.IsNullOrEmpty(url) ? Path.Combine("https://store.steampowered.com/app/", app.SteamId) : url;

            appDiscount.Show(app.SteamId);

            button.onClick.AddListener(OnClickAction);

            transform.localScale = Vector3.one;
            StartCoroutine(LoadSprite(app.SteamId, Launcher.PersistentDataPath));
        }

        private IEnumerator LoadSprite(string steamID, string graphicsDirectory)
        {
            string downloadedGraphicPath = GetSpritePath(graphicsDirectory, steamID);
            Uri uri = new Uri(downloadedGraphicPath);

            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(uri))
            {
                request.SendWebRequest();

                while (!request.isDone)
                    yield return null;

                if (string.IsNullOrEmpty(request.error))
                {
                    image.texture = DownloadHandlerTexture.GetContent(request);
                    image.enabled = true;
                }
                else if (graphicsDirectory != Launcher.StreamingAssetsPath)
                    yield return LoadSprite(steamID, Launcher.StreamingAssetsPath);
            }
        }

        public static bool HasSprite(string graphicsDirectory, string steamID)
        {
            return File.Exists(GetSpritePath(graphicsDirectory, steamID));
        }

        public static string GetSpritePath(string graphicsDirectory, string steamID)
        {
            return Path.Combine(graphicsDirectory, $"{steamID}.jpg");
        }

        private void OnClickAction()
        {
            string trackingPath = $"{_path}/?utm_source=pellatia_{_gameId}&snr=pellatia_{_gameId}";

            LauncherUtilities.OpenUrl(trackingPath, _steamworksProvider);

            _analytics?.LogEvent("PELLATIA", _app.AppId, trackingPath, 0);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_zoomInCoroutine != null)
                return;

            if (_zoomOutCoroutine != null)
            {
                StopCoroutine(_zoomOutCoroutine);
                _zoomOutCoroutine = null;
            }

            _zoomInCoroutine = StartCoroutine(AnimBanner(new Vector3(X_scale, Y_scale, 1.0f)));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_zoomOutCoroutine != null)
                return;

            if (_zoomInCoroutine != null)
            {
                StopCoroutine(_zoomInCoroutine);
                _zoomInCoroutine = null;
            }

            _zoomOutCoroutine = StartCoroutine(AnimBanner(Vector3.one));
        }

        private IEnumerator AnimBanner(Vector3 destinationScale)
        {
            var journeyLength = Vector3.Distance(transform.localScale, destinationScale);
            float startTime = Time.time;
            
            while(transform.localScale != destinationScale)
            {
                float distCovered = (Time.time - startTime) * animSpeed;
                float fraction = distCovered / journeyLength;
                transform.localScale = Vector3.Lerp(transform.localScale, destinationScale, fraction);

                yield return null;
            }
        }

#if UNITY_EDITOR
        private void OnValidate()
        {
            Validate();
        }
#endif

        private void Validate()
        {
            button = GetComponent<Button>();
            image = GetComponent<RawImage>();
            appDiscount = GetComponentInChildren<AppDiscount>();
        }
    }
}
