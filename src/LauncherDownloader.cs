/*
 * Downloads the launcher settings JSON and then a Steam header image for every app it lists into a
 * temporary cache folder. Only when every image has been saved are all temporary files moved into
 * the persistent data folder, replacing earlier copies. Settings and images are therefore updated
 * together or not at all. The URL and the image counter are static and reset by Download, so only
 * one download should run at a time.
 */
using System;
using System.Collections;
using System.IO;
using BrinoNia.Launcher.Runtime.Utilities;
using UnityEngine;
using UnityEngine.Networking;

namespace BrinoNia.Launcher.Runtime
{
    internal static class LauncherDownloader
    {
        private const string SteamIDFormat = "steamID";
        
        /// <summary>
        /// SteamIDFormat is replaced by each app's id to build its header image URL.
        /// </summary>
        private static readonly string s_steamGraphicURLPart = $"https://steamcdn-a.akamaihd.net/steam/apps/{SteamIDFormat}/header.jpg";

        /// <summary>
        /// Used to prevent downloading without completing all graphics
        /// </summary>
        private static int s_downloadedGraphics;

        private static string LauncherTempPath => Path.Combine(Application.temporaryCachePath, Launcher.FolderName);

        private static string s_settingsUrl;

        /// <summary>
        /// Resets the shared counter and URL before every run, so counts from an earlier run cannot
        /// satisfy the completeness check.
        /// </summary>
        internal static IEnumerator Download(string settingsUrl)
        {
            s_settingsUrl = settingsUrl;
            s_downloadedGraphics = 0;

            CreateTempDirectories();

            yield return StartDownload(Launcher.PersistentDataPath, Launcher.SettingsFileFullname);
        }

        private static void CreateTempDirectories()
        {
            // Leftover files from a failed or partial run are deleted so that they are not moved
            // with the next set.
            if (!Directory.Exists(LauncherTempPath))
                Directory.CreateDirectory(LauncherTempPath);

            string[] files = Directory.GetFiles(LauncherTempPath);

            foreach (string file in files)
                File.Delete(file);
        }

        private static IEnumerator StartDownload(string launcherDirectoryPath, string settingsFullNameFile)
        {
            yield return DownloadFileToTemp(s_settingsUrl, settingsFullNameFile);

            string tempSettingsFullPath = Path.Combine(LauncherTempPath, settingsFullNameFile);

            // A failed settings download ends the run and leaves the persistent folder untouched.
            if (!File.Exists(tempSettingsFullPath))
                yield break;

            Launcher.Settings launcherSettings = LauncherUtilities.LoadJson<Launcher.Settings>(tempSettingsFullPath);
            SteamAppsIds[] steamAppsIds = launcherSettings.GetSteamAppsIds;

            foreach (var steamAppsId in steamAppsIds)
            {
                string graphicURL = s_steamGraphicURLPart.Replace(SteamIDFormat, steamAppsId.ID);
                yield return DownloadFileToTemp(graphicURL, $"{steamAppsId.ID}.jpg", true);
            }

            // Any image that failed to download, or whose path was rejected, leaves the count
            // short. Nothing is moved, and the temporary files are cleared on the next run.
            if (s_downloadedGraphics != steamAppsIds.Length)
                yield break;

            MoveFilesFromTempToDirectory(launcherDirectoryPath, true);
        }

        private static void MoveFilesFromTempToDirectory(string directory, bool move)
        {
            string[] tempFiles = Directory.GetFiles(LauncherTempPath);

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            foreach (string tempFile in tempFiles)
            {
                string newFileFullPath = Path.Combine(directory, Path.GetFileName(tempFile));

                // File.Move throws when the target already exists, so the old copy is deleted
                // first.
                if (File.Exists(newFileFullPath))
                    File.Delete(newFileFullPath);

                if(move)
                    File.Move(tempFile, newFileFullPath);
                else
                    File.Copy(tempFile, newFileFullPath);
            }
        }

        /// <summary>
        /// When count is true, a successful save increments the completeness counter, which is used
        /// only for graphics.
        /// </summary>
        private static IEnumerator DownloadFileToTemp(string uri, string fullFileName, bool count = false)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(uri))
            {
                request.SendWebRequest();

                while (!request.isDone)
                    yield return null;

                if (string.IsNullOrEmpty(request.error))
                    SaveFileToTemp(fullFileName, count, request.downloadHandler.data);
            }
        }

        private static void SaveFileToTemp(string fullFileName, bool count, byte[] data)
        {
            string path = Path.Combine(LauncherTempPath, fullFileName);

            // Rejects names that resolve outside the temporary folder. For example, an id of
            // "../x" would produce "../x.jpg", which resolves beside the folder and is not
            // written.
            if (!IsInsideDirectory(path, LauncherTempPath))
                return;

            File.WriteAllBytes(path, data);

            if (count && File.Exists(path))
                s_downloadedGraphics++;
        }

        private static bool IsInsideDirectory(string path, string directory)
        {
            // The trailing separator stops a sibling folder such as LauncherOld from matching the
            // Launcher prefix.
            string basePath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }
    }
}
