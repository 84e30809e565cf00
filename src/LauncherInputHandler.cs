/*
 * Any key press other than the three mouse buttons hides this object and closes the launcher,
 * which may quit the application.
 */
using UnityEngine;

namespace BrinoNia.Launcher.Runtime
{
    public class LauncherInputHandler : MonoBehaviour
    {
        private void Update()
        {
            if (Input.anyKeyDown && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(2))
            {
                gameObject.SetActive(false);
                Launcher.Close();
            }
        }
    }
}
