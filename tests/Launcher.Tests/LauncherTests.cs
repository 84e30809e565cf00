/*
 * Tests the launcher end to end on the engine stub. Each test gets a fresh temporary folder and
 * its own store server on a free loopback port, with Steam urls redirected to that server. Its
 * settings list five apps, prices for two of them, and five header images. The test class stands
 * in for analytics and Steamworks: it records opened urls and logged events and answers ownership
 * from a set. Tests advance time with Host.Frame, or with RunFrames, which checks a condition
 * between frames, and they find objects by name. Engine state is global, so Host.Reset runs on
 * construction and on disposal, and tests never run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrinoNia.Launcher.Runtime.Interfaces;
using Stubs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoNia.Launcher.Runtime.Tests
{
    // The engine's state is global: the tests run one at a time, each with its own folders and store server.
    public sealed class LauncherTests : IDisposable, IAnalytics, ISteamworksProvider
    {
        /// <summary>
        /// Dispose deletes it together with everything written into it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("launcher-tests").FullName;
        private readonly StoreServer _server;
        private readonly List<string> _opened = new List<string>();
        private readonly List<string> _events = new List<string>();
        private readonly HashSet<string> _owned = new HashSet<string>();

        public LauncherTests()
        {
            ThreadPool.SetMinThreads(8, 8); // the test thread waits between frames; requests need free threads
            // Clears objects, prefabs and coroutines that an earlier test may have left.
            Host.Reset();
            Application.streamingAssetsPath = Path.Combine(_dir, "streaming");
            Application.persistentDataPath = Path.Combine(_dir, "persistent");
            Application.temporaryCachePath = Path.Combine(_dir, "cache");
            // Port 0 lets the system pick a free port, which is read and then released so the
            // store server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            _server = new StoreServer(server + "/", Path.Combine(_dir, "www"));
            // Set unconditionally, unlike the example program, so every request goes to this
            // test's server.
            Environment.SetEnvironmentVariable("UNITY_URL_REDIRECT", $"https://store.steampowered.com={server};https://steamcdn-a.akamaihd.net={server}");

            Write("streaming/Launcher/launcherSettings.json", $"{{'url':'{server}/launcher/launcherSettings.json'}}");
            // Five apps, of which three banners are shown; only app 2 has its own link, and
            // launcherApp "test" ends up in the tracking suffix.
            Write("www/launcher/launcherSettings.json", "{'publisherName':'Pub','publisherWebsite':'https://pub.example/','launcherApp':'test'," +
                "'bannersToShow':3,'steamAppsIds':[{'id':'1','gocode':'ONE'},{'id':'2','gocode':'TWO','link':'https://pub.example/two'}," +
                "{'id':'3','gocode':'THREE'},{'id':'4','gocode':'FOUR'},{'id':'5','gocode':'FIVE'}]}");
            // App 1 costs 2000 cents at 50%, so its final price is 1000, shown as "10.00 EUR"; app
            // 2 has no discount. Apps 3 to 5 have no entry, so appdetails answers success false
            // for them.
            Write("www/apps.json", "{'1':{'currency':'EUR','initial':2000,'discount_percent':50},'2':{'currency':'EUR','initial':1000,'discount_percent':0}}");
            // Each image's text, "image N", lets a test tell which file a texture was made from.
            for (int id = 1; id <= 5; id++)
                Write($"www/steam/apps/{id}/header.jpg", $"image {id}");
        }

        public void Dispose()
        {
            _server.Dispose();
            Host.Reset();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Recorded as "category action label value", so tests can compare whole strings.
        /// </summary>
        void IAnalytics.LogEvent(string eventCategory, string eventAction, string eventLabel, long value) =>
            _events.Add($"{eventCategory} {eventAction} {eventLabel} {value}");

        bool ISteamworksProvider.OwnGame(string steamID) => _owned.Contains(steamID);

        void ISteamworksProvider.OpenUrl(string url) => _opened.Add(url);

        private void Write(string path, string text)
        {
            string file = Path.Combine(_dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.Replace('\'', '"'));
        }

        /// <summary>
        /// With no argument, gives the launcher's persistent folder itself.
        /// </summary>
        private string Persistent(string file = "") => Path.Combine(_dir, "persistent", "Launcher", file);

        /// <summary>
        /// Runs frames 5 ms apart until the condition holds or the frames run out, then reports the
        /// condition. With a condition that is always false, it simply runs that many frames to let
        /// pending work end.
        /// </summary>
        private static bool RunFrames(Func<bool> until, int frames = 1000)
        {
            for (int i = 0; i < frames && !until(); i++)
            {
                Host.Frame();
                Thread.Sleep(5);
            }
            return until();
        }

        /// <summary>
        /// Builds and registers the prefab, then runs the start-up methods; no frame has run yet.
        /// </summary>
        private static void Start()
        {
            Example.Program.BuildLauncherPrefab();
            Host.Start(typeof(Launcher).Assembly);
        }

        private void StartAndDownload()
        {
            Start();
            // The settings file is the last sign of a finished download, since settings move to
            // the persistent folder only together with all images.
            Assert.True(RunFrames(() => File.Exists(Persistent("launcherSettings.json"))));
        }

        private static GameObject Find(string name) => GameObject.Find(name);

        /// <summary>
        /// Unlike GameObject.Find, this reaches inactive children, such as the hidden Content.
        /// Single also throws unless exactly one child has that name.
        /// </summary>
        private static Transform Child(string parent, string name) => Find(parent).transform.Cast<Transform>().Single(t => t.name == name);

        private static GameObject Content() => Child("Launcher(Clone)", "Content").gameObject;

        /// <summary>
        /// Invokes the button's listeners directly, without going through Input.
        /// </summary>
        private static void Click(string name) => Find(name).GetComponent<Button>().onClick.Invoke();

        private static void Hover(string name, bool enter)
        {
            if (enter)
                Find(name).GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
            else
                Find(name).GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
        }

        [Fact]
        public void Start_MakesOneHiddenLauncher_ASecondDestroysItself()
        {
            Start();
            // The launcher is cloned during the first frame, when the prefab load completes.
            Host.Frame();
            var launcher = Find("Launcher(Clone)");
            Assert.False(Content().activeSelf);
            // SkipButton is active itself even though Content, which holds it, is hidden.
            Assert.True(Child("Launcher(Clone)", "Content").Cast<Transform>().Single(t => t.name == "SkipButton").gameObject.activeSelf);

            // A second start-up makes a second launcher. After its two frames the first clone is
            // destroyed by hand, so Find coming back null proves the second one did not survive.
            Host.Start(typeof(Launcher).Assembly);
            Host.Frame();
            Host.Frame();
            UnityEngine.Object.Destroy(launcher);
            Host.Frame();
            Assert.Null(Find("Launcher(Clone)"));
        }

        [Fact]
        public void Download_MovesSettingsAndImagesOnlyWhenAllArrived()
        {
            StartAndDownload();
            // Images are stored under their app id, and the settings file sits beside them.
            Assert.Equal(new[] { "1.jpg", "2.jpg", "3.jpg", "4.jpg", "5.jpg", "launcherSettings.json" },
                Directory.GetFiles(Persistent()).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("image 3", File.ReadAllText(Persistent("3.jpg")));
            // The cache folder that held the downloads is emptied once they have moved.
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "cache", "Launcher")));
        }

        [Fact]
        public void Download_MovesNothingWhenAnImageFails_AndWritesNoFileOutsideTheTempFolder()
        {
            // Id "../evil" points the image url at steam/evil/header.jpg, which exists. Id 9 has
            // no image, so its request fails.
            Write("www/launcher/launcherSettings.json", "{'steamAppsIds':[{'id':'../evil'},{'id':'1'},{'id':'9'}]}");
            Write("www/steam/evil/header.jpg", "evil");
            Start();
            // Image 1 still reaches the cache. The 20 extra frames let the other requests end
            // before the checks.
            Assert.True(RunFrames(() => File.Exists(Path.Combine(_dir, "cache", "Launcher", "1.jpg"))));
            RunFrames(() => false, 20);
            Assert.False(File.Exists(Path.Combine(_dir, "cache", "evil.jpg")));
            // No persistent folder at all means neither the settings nor any image was moved.
            Assert.False(Directory.Exists(Persistent()));
        }

        [Fact]
        public void Show_MakesBannersOfAppsWithImages_SkippingOwnedGamesWhileEnoughRemain()
        {
            StartAndDownload();
            File.Delete(Persistent("3.jpg"));
            // Four apps have images: 1, 2, 4 and 5. Dropping owned app 1 leaves exactly three, so
            // owned app 2 stays, giving TWO, FOUR and FIVE in that order.
            _owned.UnionWith(new[] { "1", "2" });

            Assert.True(Launcher.Show(false, this, this));
            Assert.True(Content().activeSelf);
            Assert.Equal("More games from Pub", Find("Title").GetComponent<Text>().text);
            Assert.Equal("OK", Find("SkipText").GetComponent<Text>().text);
            Assert.Equal(new[] { "TWO", "FOUR", "FIVE" }, Find("AppContainer").transform.Cast<Transform>().Select(t => t.name));
            // A second Show while the launcher is already shown returns false.
            Assert.False(Launcher.Show(false, this, this));
        }

        [Fact]
        public void Show_ReturnsFalse_WithoutLauncherOrEnoughImages()
        {
            var log = new StringWriter();
            Console.SetError(log);
            // Before Start there is no launcher at all, and an error is logged to the captured
            // error stream.
            Assert.False(Launcher.Show(false, this, this));
            Assert.Contains("Launcher has been destroyed", log.ToString());

            StartAndDownload();
            // Only images 4 and 5 remain, fewer than the three banners required.
            foreach (string file in new[] { "1.jpg", "2.jpg", "3.jpg" })
                File.Delete(Persistent(file));
            Assert.False(Launcher.Show(false, this, this));
            // A repeated call fails the same way and leaves the content hidden.
            Assert.False(Launcher.Show(false, this, this));
            Assert.False(Content().activeSelf);
        }

        [Fact]
        public void Banner_ShowsItsImageAndDiscount()
        {
            StartAndDownload();
            File.Delete(Persistent("2.jpg"));
            // With 2.jpg gone from the persistent folder, the copy in streaming assets is used,
            // hence "default 2" below.
            Write("streaming/Launcher/2.jpg", "default 2");
            Launcher.Show(false, this, this);
            // The banner itself has no Text, so the depth-first search finds the one on
            // DiscountText.
            Text Discount(string name) => Find(name).transform.GetComponentInChildren<Text>();
            // Waits for app 1's price request to enable its discount text.
            Assert.True(RunFrames(() => Discount("ONE").enabled));
            RunFrames(() => false, 20);

            Assert.Equal("-50%", Discount("ONE").text);
            Assert.True(Find("ONE").transform.GetComponentInChildren<Image>().enabled);
            // App 2 has a 0% discount and app 3 has no price entry, so both discount labels stay
            // disabled.
            Assert.False(Discount("TWO").enabled || Discount("THREE").enabled);
            Assert.False(Find("THREE").transform.GetComponentInChildren<Image>().enabled);
            var images = new[] { "ONE", "TWO", "THREE" }.Select(n => Find(n).GetComponent<RawImage>()).ToArray();
            Assert.All(images, image => Assert.True(image.enabled));
            Assert.Equal(new[] { "image 1", "default 2", "image 3" }, images.Select(i => Encoding.UTF8.GetString(((Texture2D)i.texture).data)));
        }

        [Fact]
        public void BannerClick_OpensTrackedPageAndLogs()
        {
            StartAndDownload();
            Launcher.Show(false, this, this);
            Click("ONE");
            Click("TWO");

            // The suffix carries launcherApp "test" from the settings.
            const string tracking = "/?utm_source=pellatia_test&snr=pellatia_test";
            Assert.Equal(new[] { "https://store.steampowered.com/app/1" + tracking, "https://pub.example/two" + tracking }, _opened);
            // Category PELLATIA, the app's gocode as action, the opened url as label and value 0.
            Assert.Equal(new[] { $"PELLATIA ONE {_opened[0]} 0", $"PELLATIA TWO {_opened[1]} 0" }, _events);
        }

        [Fact]
        public void BannerHover_ZoomsOverFramesAndBack()
        {
            StartAndDownload();
            Launcher.Show(false, this, this);
            var banner = Find("ONE").transform;
            // Vector3 == allows a distance below about 1e-5, so the scale reaching this target
            // within rounding counts as equal.
            var zoomed = new Vector3(1.09f, 1.19f, 1f);
            Hover("ONE", true);
            Host.Frame();
            // One frame after entering, the scale lies strictly between rest and zoom, which shows
            // the zoom is spread over frames.
            Assert.True(banner.localScale != Vector3.one && banner.localScale != zoomed);
            Assert.True(RunFrames(() => banner.localScale == zoomed));

            Hover("ONE", false);
            Assert.True(RunFrames(() => banner.localScale == Vector3.one));
        }

        [Fact]
        public void Title_OpensPublisherWebsiteAndChangesColourOnHover()
        {
            StartAndDownload();
            Launcher.Show(false, this, this);
            // Showing again after Close checks that a reopened launcher still works; exactly one
            // url after one click means no listener was added twice.
            Launcher.Close();
            Launcher.Show(false, this, this);
            var text = Find("Title").GetComponent<Text>();
            Color color = text.color;

            Click("Title");
            Assert.Equal(new[] { "https://pub.example/" }, _opened);
            Assert.Equal(new[] { "PELLATIA OPEN_PUBLISHER_WEBSITE https://pub.example/ 0" }, _events);

            Hover("Title", true);
            // The hover colour is the one BuildLauncherPrefab sets on the title's
            // TextColorHandler.
            Assert.Equal(new Color(1f, 0.8f, 0f), text.color);
            Hover("Title", false);
            Assert.Equal(color, text.color);
        }

        [Fact]
        public void Close_BySkipButtonOrKeyNotMouse_AndQuitsWhenExitGame()
        {
            StartAndDownload();
            var content = Content();
            Launcher.Show(false, this, this);
            Click("SkipButton");
            Assert.False(content.activeSelf);

            Launcher.Show(false, this, this);
            // Input.anyKeyDown is true for a mouse button too, so the content staying open shows
            // that the launcher tells mouse from key.
            Host.Frame(mouseButton: 1);
            Assert.True(content.activeSelf);
            Host.Frame(key: true);
            Assert.False(content.activeSelf);

            // With true, the skip button reads EXIT and quits the application instead of only
            // closing.
            Launcher.Show(true, this, this);
            Assert.Equal("EXIT", Find("SkipText").GetComponent<Text>().text);
            Click("SkipButton");
            Assert.True(Host.quit);
        }
    }
}
