/*
 * Provider that reports no owned games, so the ownership rule never skips a banner, and opens URLs
 * through Unity.
 */
using BrinoNia.Launcher.Runtime.Interfaces;
using UnityEngine;

namespace BrinoNia.Launcher.Runtime
{
    public class DummySteamworksProvider : ISteamworksProvider
    {
        public bool OwnGame(string steamID)
        {
            return false;
        }

        public void OpenUrl(string url)
        {
            Application.OpenURL(url);
        }
    }
}
