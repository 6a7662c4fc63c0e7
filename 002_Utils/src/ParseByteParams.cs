/*
 * Turns text made of key=value lines into a dictionary, splitting each line at its first '='.
 */
using System.Collections.Generic;
using System.IO;

namespace Utils
{
    public static class ParseByteParams
    {
        public static Dictionary<string, string> MakeDict (string dataString)
        {
            var result = new Dictionary<string, string>();

            using (var reader = new StringReader(dataString))
            {
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    var index = line.IndexOf('=');
                    // A line with no '=' or with '=' first is dropped, and a repeated key makes
                    // Add throw. Example: a=b=c gives key a and value b=c.
                    if (index > 0) result.Add(line.Substring(0, index), line.Substring(index + 1));
                }   
            }

            return result;
        }
    }
}
