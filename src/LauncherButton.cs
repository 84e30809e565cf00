/*
 * Test button that opens the launcher in non-exit mode, using the no-op analytics and a provider
 * that owns nothing and opens URLs through Unity.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrinoNia.Launcher.Runtime
{
    /// <summary>
    /// Implementation for testing, only Unity package
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class LauncherButton : MonoBehaviour
    {
        public Button button;

        public void Awake()
        {
            // OnValidate is reused to find the Button at runtime before the listener is attached.
            OnValidate();
            button.onClick.AddListener(LaunchLauncher);
        }

        public void LaunchLauncher()
        {
            Launcher.Show(false, new DummyAnalytics(), new DummySteamworksProvider());
        }

        private void OnValidate()
        {
            button = GetComponent<Button>();
        }
    }
}
