/*
 * Replaces every character that Path.GetInvalidFileNameChars lists on this platform with an
 * underscore.
 */
using System.IO;

namespace SPCommon
{
    public static class Utils
    {
        public static string MakeValidFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
