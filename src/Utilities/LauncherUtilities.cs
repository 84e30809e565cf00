/*
 * Small helpers shared by the launcher. LoadJson reads a whole file and deserializes it with
 * JsonUtility. OpenUrl ignores null or empty URLs and otherwise prefers the given Steamworks
 * provider, falling back to Unity's OpenURL when the provider is null.
 */
using System.IO;
using BrinoNia.Launcher.Runtime.Interfaces;
using UnityEngine;

namespace BrinoNia.Launcher.Runtime.Utilities
{
    internal static class LauncherUtilities
    {
        internal static T LoadJson<T>(string path)
        {
            using (StreamReader streamReader = new StreamReader(path))
            {
                string json = streamReader.ReadToEnd();

                return JsonUtility.FromJson<T>(json);
            }
        }

        internal static void OpenUrl(string url, ISteamworksProvider steamworksProvider)
        {
            if (string.IsNullOrEmpty(url))
                return;

            if (steamworksProvider != null)
            {
                steamworksProvider.OpenUrl(url);
            }
            else
            {
                Application.OpenURL(url);
            }
        }
    }
}
