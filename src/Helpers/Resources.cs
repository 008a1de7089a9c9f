/*
 * Reads a resource embedded in the executing assembly by its manifest name and returns its whole
 * content as one string, decoded as UTF-8.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Correction.Helpers
{
    public class Resources
    {
        public static string ReadEmbeddedResource(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
