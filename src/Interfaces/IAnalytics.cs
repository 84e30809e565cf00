/*
 * Event sink the launcher calls when banners or the publisher link are clicked.
 */
namespace BrinoNia.Launcher.Runtime.Interfaces
{
    public interface IAnalytics
    {
        void LogEvent(string eventCategory, string eventAction, string eventLabel, long value);
    }
}
