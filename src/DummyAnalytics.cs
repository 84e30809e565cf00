/*
 * Accepts every analytics event and discards it, for use where no tracking is wired up.
 */
using BrinoNia.Launcher.Runtime.Interfaces;

namespace BrinoNia.Launcher.Runtime
{
    public class DummyAnalytics : IAnalytics
    {
        public void LogEvent(string eventCategory, string eventAction, string eventLabel, long value)
        {
        }
    }
}
