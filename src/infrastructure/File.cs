/*
 * Thin wrappers over System.IO.File check whether a path exists and write a file from text or from
 * a stream. Because File names this class inside this namespace, framework calls are fully
 * qualified.
 */
using System;
using System.IO;

namespace shimgenerator
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void write_file(string path, string text)
        {
            System.IO.File.WriteAllText(path, text);
        }

        public static void write_file(string path, Func<Stream> getStream)
        {
            // The delegate is called only here, and the using blocks dispose both the source it
            // returns and the created destination, even if copying fails.
            using (var source = getStream())
            using (var destination = System.IO.File.Create(path))
            {
                source.CopyTo(destination);
            }
        }
    }
}
