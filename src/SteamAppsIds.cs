/*
 * One app entry from the settings JSON: its Steam id, an optional store link, and the gocode value
 * exposed as AppId.
 */
using System;
using UnityEngine;

namespace BrinoNia.Launcher.Runtime
{
    [Serializable]
    internal class SteamAppsIds
    {
        [SerializeField] private string id;
        [SerializeField] private string link;
        [SerializeField] private string gocode;

        public string ID => id;
        public string Link => link;
        public string AppId => gocode;
    }
}
