/*
 * Turns a GameType value into the display name for that game; the four known values map to fixed
 * upper-case titles, and every other value reaches the default branch.
 */
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.Session
{
    public static class GameTypeMethods
    {
        public static string GetGameName(this GameType game)
        {
            switch (game)
            {
                case GameType.Huxley1:
                    return "HUXLEY I";
                
                case GameType.Huxley2:
                    return "HUXLEY II";
                
                case GameType.Huxmanji:
                    return "HUXMANJI";
                
                case GameType.Huxley1_Belvora:
                    return "HUXLEY I BELVORA";
                
                // An unmapped value still yields a usable string, the enum member's own name,
                // after a warning is logged.
                default:
                    Log.LogWarning(
                        $"[GameType.cs] The user requested the official name of {game} for which no "
                        + "official name has been defined yet!");
                    return game.ToString();
            }
        }
    }
}
