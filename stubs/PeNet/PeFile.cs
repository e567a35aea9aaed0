// Stand-in for the PeNet library, which no registry here serves: reads a PE file's subsystem
// with the PEReader of System.Reflection.Metadata.
using System.IO;
using System.Reflection.PortableExecutable;

namespace PeNet
{
    public sealed class PeFile
    {
        public PeFile(string path)
        {
            using (var reader = new PEReader(File.OpenRead(path)))
            {
                ImageNtHeaders = new ImageNtHeaders { OptionalHeader = new OptionalHeader { Subsystem = (ushort)reader.PEHeaders.PEHeader.Subsystem } };
            }
        }

        public ImageNtHeaders ImageNtHeaders { get; private set; }
    }

    public sealed class ImageNtHeaders
    {
        public OptionalHeader OptionalHeader { get; set; }
    }

    public sealed class OptionalHeader
    {
        public ushort Subsystem { get; set; }
    }
}
