/*
 * Small path and folder helpers: taking the file name from a path, finding the next session file
 * id in a directory, and testing whether a folder's access rules can be read. The session id
 * search uses ParseFileName together with the file ending and the delimiter supplied by a
 * PathFinder.
 */
using System;
using System.IO;
using ZalvaNor.YggBifrost.Networking;
namespace LauncherApp.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Splits on '/' if the path contains one and otherwise on '\', then returns the last
        /// piece. For example, a/b\c.txt returns b\c.txt, because only the slash is used.
        /// </summary>
        public static string ParseFileName(string pathToFile)
        {
	        if (pathToFile.Contains("/"))
				return pathToFile.Split('/')[pathToFile.Split('/').Length -1];
	        
			return pathToFile.Split('\\')[pathToFile.Split('\\').Length -1];
        }

        public static ulong FindLargestFreeSessionFileId(string pathToDirectory, PathFinder pathFinder)
        {
            string[] allSessionsFiles = Directory.GetFiles(pathToDirectory);
            ulong largestId = 0;

            foreach (string file in allSessionsFiles)
            {
                if (file.EndsWith(pathFinder.SessionFileEnding))
                {
                    // Strips the ending, splits the name on the delimiter and parses the second
                    // part, so x_7 with delimiter '_' gives 7. A name without the delimiter, or
                    // with a non-numeric second part, throws.
                    ulong id = ulong.Parse(ParseFileName(file).Replace(pathFinder.SessionFileEnding, "").Split(pathFinder.SessionNameDelimiter)[1]);
                    if (id > largestId)
                        largestId = id;
                }
            }

            // One above the highest id found, so a directory without session files yields 1.
            return largestId + 1;
        }

        /// <summary>
        ///   Checks if the folder can be writen or read.
        /// </summary>
        public static bool HasFolderPermission(string folderPath)
        {
	        DirectoryInfo dInfo = new DirectoryInfo(folderPath);
	        try
	        {
				// Only PrivilegeNotHeldException is turned into false; any other exception from
				// reading the access rules reaches the caller.
				dInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
				return true;
	        }
	        catch (System.Security.AccessControl.PrivilegeNotHeldException)
	        {
		        return false;
	        }
        }
    }
}
