/*
 * Answers game ownership for banner selection and opens clicked URLs.
 */
namespace BrinoNia.Launcher.Runtime.Interfaces
{
    public interface ISteamworksProvider
    {
        bool OwnGame(string steamID);
        void OpenUrl(string url);
    }
}
