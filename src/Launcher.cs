/*
 * Runs a single persistent promo panel that is instantiated from a Resources prefab when the
 * application starts. Awake keeps only the first instance, starts a background download of
 * settings and banner images into the persistent data folder, and hides the panel. Show stores the
 * caller's exit flag, analytics and Steamworks provider, then builds banners from the shipped or
 * downloaded settings. If fewer banners than BannersToShow can be built, the panel is closed again
 * and Show returns false. Closing either quits the application or just hides the panel, depending
 * on the flag passed to Show.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using BrinoNia.Launcher.Runtime.App;
using BrinoNia.Launcher.Runtime.Interfaces;
using BrinoNia.Launcher.Runtime.Utilities;

namespace BrinoNia.Launcher.Runtime
{
    public sealed class Launcher : MonoBehaviour
    {
        /// <summary>
        /// Filled by JsonUtility from launcherSettings.json. A new Settings built when no shipped
        /// file exists has BannersToShow 9 and null strings and array.
        /// </summary>
        [System.Serializable]
        internal class Settings
        {
            [SerializeField] private string url;
            [SerializeField] private string publisherName;
            [SerializeField] private string publisherWebsite;
            [SerializeField] private SteamAppsIds[] steamAppsIds;
            [SerializeField] private string launcherApp;
            [SerializeField] private int bannersToShow = 9;

            public string PublisherName => publisherName;
            public string PublisherWebsite => publisherWebsite;
            public SteamAppsIds[] GetSteamAppsIds => steamAppsIds;
            public string LauncherApp => launcherApp;
            public int BannersToShow => bannersToShow;
            public string Url => url;
        }

        private const string BackupUrl = "http://maps.publisher.example/launcher/112Operator.json";
        private const string SettingsFileName = "launcherSettings";
        
        internal static readonly string SettingsFileFullname = $"{SettingsFileName}.json";
        internal const string FolderName = "Launcher";

        /// <summary>
        /// Shipped settings and banner images live under StreamingAssets, while downloaded copies
        /// live under the persistent data folder.
        /// </summary>
        public static string StreamingAssetsPath => Path.Combine(Application.streamingAssetsPath, FolderName);

        public static string PersistentDataPath => Path.Combine(Application.persistentDataPath, FolderName);

        /// <summary>
        /// The one live launcher; static Show and Close route through it and do nothing useful
        /// while it is null.
        /// </summary>
        private static Launcher s_instance;

        [SerializeField] private Text title;

        [SerializeField] private Button skipButton;
        [SerializeField] private Text skipButtonText;

        [SerializeField] private Transform appContainer;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private GameObject content;
        [SerializeField] private AppBanner _appBanner;

        private IAnalytics _analytics;
        private ISteamworksProvider _steamworksProvider;
        private bool _exitGame;

        private void Awake()
        {
            // A second copy, for example from another load, destroys itself so only the first
            // instance handles Show and Close.
            if (s_instance != null && s_instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // The download is not awaited here; its results are read only when ShowLauncher next
            // calls GetSettings, so a download that finishes after the first Show affects only
            // later calls.
            StartCoroutine(DownloadData());

            s_instance = this;

            InitializeUi();
        }

        private void Start()
        {
        }

        private void OnDestroy()
        {
            if (s_instance == this)
                s_instance = null;
        }

        /// <summary>
        /// Runs once when the application starts, so the launcher exists without being placed in
        /// any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void OnApplicationStart()
        {
            // Loads the prefab stored at Launcher/Launcher inside a Resources folder,
            // asynchronously.
            var resourceRequest = Resources.LoadAsync<Launcher>(Path.Combine(FolderName, FolderName));

            resourceRequest.completed += (operation) => OnLauncherLoaded(resourceRequest.asset);
        }

        private static void OnLauncherLoaded(Object obj)
        {
            // Anything other than a Launcher asset, including a null result when the prefab is
            // missing, is ignored.
            if (obj is Launcher)
                DontDestroyOnLoad(Instantiate(obj));
        }

        private IEnumerator DownloadData()
        {
            // The settings URL comes only from the shipped defaults; when it is null or empty, the
            // fixed backup address is used.
            string url = GetDefaultSettings().Url;
            if(string.IsNullOrEmpty(url))
            {
                url = BackupUrl;
            }

            yield return LauncherDownloader.Download(url);
        }

        private void InitializeUi()
        {
            // The panel starts hidden; ShowLauncher activates it, and its active state is how a
            // repeated Show is detected.
            content.gameObject.SetActive(false);

            skipButton.gameObject.SetActive(true);
            skipButton.onClick.AddListener(CloseLauncher);

            scrollRect.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Returns true only when the panel is newly opened with enough banners, and false when it
        /// is already open, too short of banners or no instance exists.
        /// </summary>
        public static bool Show(bool exitGame, IAnalytics analytics, ISteamworksProvider steamworksProvider)
        {
            if (s_instance != null)
            {
                s_instance._exitGame = exitGame;
                s_instance._analytics = analytics;
                s_instance._steamworksProvider = steamworksProvider;

                return s_instance.ShowLauncher();
            }

            Debug.LogError("Launcher has been destroyed");

            return false;
        }

        private bool ShowLauncher()
        {
            // Already visible, so nothing is rebuilt and the caller gets false.
            if (content.gameObject.activeSelf)
                return false;

            content.gameObject.SetActive(true);

            Settings settings = GetSettings();
            // The placeholder is replaced in place, so after the first Show it is gone and later
            // calls keep the first publisher name.
            title.text = title.text.Replace("{0}", settings.PublisherName);
            title.GetComponent<Button>().onClick.RemoveAllListeners();
            title.GetComponent<Button>().onClick.AddListener(() => OpenPublisherWebsite(settings.PublisherWebsite));

            // In exit mode the skip button quits the application, so its label reads EXIT.
            skipButtonText.text = _exitGame ? "EXIT" : "OK";
            CreateAppBanners(settings);

            // DetachChildren in CreateAppBanners makes childCount count only the new banners. With
            // BannersToShow 9 and only 7 images available, the panel closes and Show returns
            // false.
            if(appContainer.childCount < settings.BannersToShow)
            {
                CloseLauncher();
                return false;
            }

            return true;
        }

        public static bool HasDefaultSettings()
        {
            return File.Exists(Path.Combine(StreamingAssetsPath, SettingsFileFullname));
        }

        private static Settings GetSettings()
        {
            // Downloaded settings replace the shipped ones only when the shipped file has a
            // non-empty Url. Otherwise the shipped settings are used even if a download exists.
            Settings settings = GetDefaultSettings();
            Settings remoteSettings = GetRemoteSettings();

            if(remoteSettings != null)
            {
                if (!string.IsNullOrEmpty(settings.Url))
                    settings = remoteSettings;
            }

            return settings;
        }

        private static Settings GetDefaultSettings()
        {
            string fullPath = Path.Combine(StreamingAssetsPath, SettingsFileFullname);

            // A missing shipped file yields a new Settings with its default values.
            return File.Exists(fullPath) ? LauncherUtilities.LoadJson<Settings>(fullPath) : new Settings();
        }

        private static Settings GetRemoteSettings()
        {
            string fullPath = Path.Combine(PersistentDataPath, SettingsFileFullname);

            // Null signals that no download has completed, which GetSettings treats as keeping the
            // defaults.
            return File.Exists(fullPath) ? LauncherUtilities.LoadJson<Settings>(fullPath) : null;
        }

        private void OpenPublisherWebsite(string url)
        {
            LauncherUtilities.OpenUrl(url, _steamworksProvider);

            // The event carries the publisher URL as its label, with a value of 0.
            _analytics?.LogEvent("PELLATIA", "OPEN_PUBLISHER_WEBSITE", url, 0);
        }

        private void CreateAppBanners(Settings settings)
        {
            SteamAppsIds[] appSteamIds = settings.GetSteamAppsIds;

            // Destroy only takes effect at the end of the frame, so the children are also detached
            // to drop them from childCount and from layout immediately.
            foreach (Transform child in appContainer)
                Destroy(child.gameObject);
            appContainer.DetachChildren();

            int spritesToShow = settings.BannersToShow;

            for (int i = 0; i < appSteamIds.Length; i++)
            {
                SteamAppsIds appSteamId = appSteamIds[i];

                // Entries are taken in settings order until BannersToShow banners have been
                // placed.
                if (spritesToShow == 0)
                    break;

                bool hasDefaultSprite = AppBanner.HasSprite(StreamingAssetsPath, appSteamId.ID);
                bool hasRemoteSprite = AppBanner.HasSprite(PersistentDataPath, appSteamId.ID);

                // An entry without an image in either folder is skipped and does not use up a
                // slot.
                if (!hasDefaultSprite && !hasRemoteSprite)
                    continue;

                if (OwnGame(appSteamId.ID))
                {
                    // An owned game is skipped only while the entries after it outnumber the free
                    // slots. With 12 entries and 9 slots, an owned game at index 0 leaves 11 > 9
                    // and is skipped. With 10 entries, 9 > 9 is false, so it is still shown.
                    if(appSteamIds.Length - (i + 1) > spritesToShow)
                        continue;
                }

                InstantiateAppBanner(settings.LauncherApp, appSteamId);

                spritesToShow--;
            }

            scrollRect.verticalNormalizedPosition = 1;
        }

        private bool OwnGame(string steamId)
        {
            return _steamworksProvider.OwnGame(steamId);
        }

        private void InstantiateAppBanner(string gameId, SteamAppsIds steamAppsIds)
        {
            var appBanner = Instantiate(_appBanner, appContainer);
            appBanner.name = steamAppsIds.AppId;
            // The entry's Link is passed as the banner's click URL; AppBanner falls back to the
            // Steam store page when Link is empty.
            appBanner.Initialize(gameId, new AppBanner.App(steamAppsIds.AppId, steamAppsIds.ID), _analytics, _steamworksProvider, steamAppsIds.Link);
        }

        public static void Close()
        {
            if (s_instance != null)
                s_instance.CloseLauncher();
        }

        /// <summary>
        /// CloseLauncher backs the skip button, the static Close and the short-banner case in
        /// ShowLauncher, and all of them follow the exit flag from the last Show.
        /// </summary>
        private void CloseLauncher()
        {
            if(_exitGame)
                Application.Quit();
            else
                content.SetActive(false);
        }
    }
}
