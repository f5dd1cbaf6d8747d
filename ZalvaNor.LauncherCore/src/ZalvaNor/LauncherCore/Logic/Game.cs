/*
 * Enumerates the installation and ownership states a game can have, including the transient
 * installing and uninstalling states.
 */
namespace ZalvaNor.LauncherCore.Logic
{
    public class Game
    {
        #region enums

        public enum GameStates
        {
            NotInstalled,
            CanBeUpdated,
            MustBeUpdated,
            UpToDate,
            WrongVersion,
            NotOwned,
            Installing,
            Uninstalling
        }

        #endregion
    }
}
