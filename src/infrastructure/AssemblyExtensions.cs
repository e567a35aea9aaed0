/*
 * Extension methods on an assembly read one embedded resource by name, either as the raw stream or
 * as its whole text. The string variant disposes the stream once it has been read.
 */
using System.IO;
using System.Reflection;

namespace shimgenerator
{
    public static class AssemblyExtensions
    {
        public static Stream get_manifest_stream(this Assembly assembly, string name)
        {
            return assembly.GetManifestResourceStream(name);
        }

        public static string get_manifest_string(this Assembly assembly, string name)
        {
            using (var reader = new StreamReader(assembly.get_manifest_stream(name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
