using System;
using System.IO;

namespace ZalvaNor.YggBifrost.Networking {
    /// <summary>
    /// Class containig only static functions that help finding files that are used for uploading
    /// </summary>
    public static class Utils {
        /// <summary>
        /// Parse the filename from a file in a directory
        /// </summary>
        /// <param name="pathToFile">Path to a file</param>
        /// <returns>Filename of the file</returns>
        public static string ParseFileName(string pathToFile) {
            pathToFile = pathToFile.Replace('\\', '/');
            var split = pathToFile.Split('/');
            return split[split.Length - 1];
        }

        /// <summary>
        /// Find the largest session file id in a directory that describes a larger string. This will return this number plus
        /// one - the next free saving path
        /// </summary>
        /// <param name="pathToDirectory">The directory to look through</param>
        /// <param name="pathFinder">Instance of PathFinder to get the session file creation</param>
        /// <returns>Find largest session file id in directory + 1. This is the id of the next free file to save a session to</returns>
        public static ulong FindLargestFreeSessionFileId(string pathToDirectory, PathFinder pathFinder) {
            ulong largestId = 0;
            foreach (var sessionFilePath in Directory.GetFiles(pathToDirectory)) {
                if (sessionFilePath.EndsWith(pathFinder.SessionFileEnding)) {
                    // Every session file in the archive must hold a numeric ID after the first
                    // delimiter; otherwise Parse throws and archiving stops.
                    ulong currentId = ulong.Parse(ParseFileName(sessionFilePath)
                        .Replace(pathFinder.SessionFileEnding, "")
                        .Split(pathFinder.SessionNameDelimiter)[1]);


                    if (currentId > largestId) {
                        largestId = currentId;
                    }
                }
            }

            // An empty archive gives 1, so IDs start at 1.
            return largestId + 1;
        }

        /// <summary>
        /// Check if the current user has permission to access the given folder.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public static bool HasFolderPermission(string folderPath) {
            return false;
        }
    }
}
