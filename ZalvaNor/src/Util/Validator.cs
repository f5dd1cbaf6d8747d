/*
 * Checks an e-mail string loosely. After trimming, it rejects spaces, commas and semicolons,
 * requires a single @, and requires the last dot to come after it. Both "a@.x" and "@b." pass,
 * since nothing else is checked.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util
{
    public static class Validator
    {
        private static List<String> _forbiddenEmailSymbols = new List<string>() { " ", ",", ";" };

        public static bool IsMailValid(String eMail)
        {
            // Trimming first means only inner spaces count as forbidden.
            eMail = eMail.Trim();
            foreach (String forbidden in _forbiddenEmailSymbols)
            {
                if (eMail.Contains(forbidden))
                    return false;
            }

            // there is exactly one @
            int atIndex = -1;
            int lastDotIndex = -1;

            for (int i = 0; i < eMail.Length; i++)
            {
                if (eMail[i] == '@')
                {
                    if (atIndex == -1)
                        atIndex = i;
                    else
                        return false;
                }
                else if (eMail[i] == '.')
                    lastDotIndex = i;
            }

            if (atIndex == -1)
                return false;

            if (lastDotIndex == -1)
                return false;

            if (lastDotIndex < atIndex)
                return false;

            return true;
        }
    }
}
