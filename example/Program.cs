/*
 * Runs the launcher as a console program on the engine stub. A local store server serves the www
 * folder, and Steam store and CDN urls are redirected to it. The launcher prefab is built and
 * registered, a LauncherButton object is made in the scene, and the launcher assembly's start-up
 * methods run. Lines from standard input then drive the loop: each one becomes either the next
 * frame's key or mouse press or a direct call such as a click. After each command the program runs
 * 25 more frames and prints the launcher's active object tree. Idle frames keep running between
 * lines, until the game quits or input ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using BrinoNia.Launcher.Runtime;
using BrinoNia.Launcher.Runtime.App;
using BrinoNia.Launcher.Runtime.Interfaces;
using BrinoNia.Launcher.Runtime.UI;
using Stubs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: what Unity would load and run, and the game's calls, read from standard input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            const string server = "http://127.0.0.1:5080";
            // HttpListener prefixes must end in a slash, hence the added one. The using keeps the
            // server up until Main returns.
            using var storeServer = new StoreServer(server + "/", Path.Combine(AppContext.BaseDirectory, "www"));
            if (Environment.GetEnvironmentVariable("UNITY_URL_REDIRECT") == null)
                Environment.SetEnvironmentVariable("UNITY_URL_REDIRECT", $"https://store.steampowered.com={server};https://steamcdn-a.akamaihd.net={server}");

            // Registered before any frame runs, since Resources.LoadAsync looks the prefab up only
            // when Host.Frame completes the load.
            BuildLauncherPrefab();
            // This object sits in the scene, active, and is not part of the prefab. AddComponent
            // wakes a behaviour on it at once, so Button is added first and is already present
            // when LauncherButton is added.
            Make("LauncherButton", null, typeof(Button), typeof(LauncherButton));
            // Runs each static method marked RuntimeInitializeOnLoadMethod in the launcher's
            // assembly.
            Host.Start(typeof(Launcher).Assembly);

            // Input is read on a background thread so that frames keep running while no line has
            // arrived. CompleteAdding at the end of input is what lets the loop below finish.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Gives start-up loads and requests 50 frames, 10 ms apart, before the first command
            // is taken.
            RunFrames(50);
            // Ends once Application.Quit has set Host.quit, or once input has closed and every
            // line has been taken.
            while (!Host.quit && !lines.IsCompleted)
            {
                // Waits at most 20 ms for a line; without one, an idle frame runs so Update and
                // coroutines go on.
                if (!lines.TryTake(out string line, 20))
                {
                    Host.Frame();
                    continue;
                }
                Apply(line.Trim(), out bool key, out int mouseButton);
                // The press is seen by this one frame only, because Frame clears Input at its end.
                Host.Frame(key, mouseButton);
                RunFrames(25);
                // Find gives null when the clone is gone or inactive, and Print then writes
                // nothing.
                Print(GameObject.Find("Launcher(Clone)")?.transform, "");
            }
            if (Host.quit)
                Console.WriteLine("Application quit");
        }

        /// <summary>
        /// Runs up to count frames 10 ms apart and stops early once the game has quit. The pauses
        /// give background web requests time to finish between frames.
        /// </summary>
        private static void RunFrames(int count)
        {
            for (int i = 0; i < count && !Host.quit; i++)
            {
                Host.Frame();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Turns one line into this frame's input or a direct call. "key" and "mouse" only set the
        /// press, with mouse meaning button 0. "click SkipButton" invokes the listeners of the
        /// active SkipButton's Button, and "enter" and "leave" send pointer events.
        /// </summary>
        private static void Apply(string line, out bool key, out int mouseButton)
        {
            key = line == "key";
            mouseButton = line == "mouse" ? 0 : -1;
            // Only the first space splits, so in "enter Some Name" the name stays whole.
            string[] words = line.Split(' ', 2);
            // GameObject.Find finds only active objects, so an inactive or missing name leaves
            // target null.
            GameObject target = words.Length > 1 ? GameObject.Find(words[1]) : null;
            // Show gets true as its first argument only for "show exit".
            if (line is "show" or "show exit")
                Console.WriteLine($"Show: {Launcher.Show(line == "show exit", new PrintingAnalytics(), new DummySteamworksProvider())}");
            else if (target != null && words[0] == "click")
                target.GetComponent<Button>()?.onClick.Invoke();
            else if (target != null && words[0] == "enter")
                target.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(new PointerEventData());
            else if (target != null && words[0] == "leave")
                target.GetComponent<IPointerExitHandler>()?.OnPointerExit(new PointerEventData());
            else if (!key && mouseButton < 0)
                Console.WriteLine($"Unknown name or command: {line}");
        }

        /// <summary>
        /// Writes one line per active object, depth first, two spaces deeper per level; an inactive
        /// object and everything below it are left out. A Text adds its quoted text and colour, and
        /// a Graphic adds whether it is enabled. A RawImage adds its texture's byte count (0
        /// without a Texture2D), and an object with an AppBanner adds its scale.
        /// </summary>
        private static void Print(Transform transform, string indent)
        {
            if (transform == null || !transform.gameObject.activeSelf)
                return;
            string line = indent + transform.name;
            Graphic graphic = transform.GetComponent<Graphic>();
            if (graphic is Text text)
                line += $" \"{text.text}\" {text.color}";
            if (graphic != null)
                line += graphic.enabled ? " enabled" : " disabled";
            if (graphic is RawImage image)
                line += $" {(image.texture as Texture2D)?.data.Length ?? 0} bytes";
            if (transform.GetComponent<AppBanner>() != null)
                line += $" scale {transform.localScale}";
            Console.WriteLine(line);
            foreach (Transform child in transform)
                Print(child, indent + "  ");
        }

        /// <summary>
        /// Builds, under an inactive holder as a prefab asset sits, the object tree of the prefab Resources/Launcher/Launcher,
        /// sets the fields that the prefab serializes, as the host's loader does, and registers it.
        /// </summary>
        public static GameObject BuildLauncherPrefab()
        {
            // The holder is inactive, so nothing added under it is awoken; the clone made by
            // Instantiate is woken instead.
            var assets = new GameObject("Assets");
            assets.SetActive(false);
            var root = Make("Launcher", assets.transform, typeof(Launcher));
            var content = Make("Content", root.transform, typeof(LauncherInputHandler));
            var title = Make("Title", content.transform, typeof(Text), typeof(Button), typeof(TextColorHandler));
            title.GetComponent<Text>().text = "More games from {0}";
            title.GetComponent<TextColorHandler>().OnHoverColor = new Color(1f, 0.8f, 0f);
            var scrollRect = Make("ScrollView", content.transform, typeof(ScrollRect));
            var appContainer = Make("AppContainer", scrollRect.transform);
            var skipButton = Make("SkipButton", content.transform, typeof(Button));
            var skipButtonText = Make("SkipText", skipButton.transform, typeof(Text));
            // The banner template sits beside the launcher, not inside it, so it is not cloned
            // with the launcher and the clone's _appBanner keeps pointing at this template.
            var appBanner = Make("AppBanner", assets.transform, typeof(RawImage), typeof(Button), typeof(AppBanner));
            var discount = Make("Discount", appBanner.transform, typeof(Image), typeof(AppDiscount));
            var discountText = Make("DiscountText", discount.transform, typeof(Text));

            // Names must match the non-public instance fields exactly. A wrong name makes GetField
            // return null, and SetValue then throws a NullReferenceException.
            SetFields(root.GetComponent<Launcher>(), ("title", title.GetComponent<Text>()), ("skipButton", skipButton.GetComponent<Button>()),
                ("skipButtonText", skipButtonText.GetComponent<Text>()), ("appContainer", appContainer.transform),
                ("scrollRect", scrollRect.GetComponent<ScrollRect>()), ("content", content), ("_appBanner", appBanner.GetComponent<AppBanner>()));
            SetFields(discount.GetComponent<AppDiscount>(), ("_background", discount.GetComponent<Image>()), ("_text", discountText.GetComponent<Text>()));
            Host.RegisterPrefab("Launcher/Launcher", root);
            return root;
        }

        /// <summary>
        /// Parent null makes a root object; components are added in the given order.
        /// </summary>
        private static GameObject Make(string name, Transform parent, params Type[] components)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent);
            foreach (Type component in components)
                gameObject.AddComponent(component);
            return gameObject;
        }

        /// <summary>
        /// GetField with these flags finds only non-public fields declared on the target's own
        /// type, not private ones of its base classes, nor public fields.
        /// </summary>
        private static void SetFields(object target, params (string Name, object Value)[] fields)
        {
            foreach (var (name, value) in fields)
                target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>
        /// Writes each analytics event to standard output.
        /// </summary>
        private sealed class PrintingAnalytics : IAnalytics
        {
            public void LogEvent(string eventCategory, string eventAction, string eventLabel, long value) =>
                Console.WriteLine($"LogEvent: {eventCategory}, {eventAction}, {eventLabel}, {value}");
        }
    }
}
