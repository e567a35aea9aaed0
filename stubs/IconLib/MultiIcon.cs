// Stand-in for the IconLib library, which no registry here serves: reads the images of an .ico
// file, a .png or the first icon group in an .exe's resources, and saves them as one .ico file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;

namespace System.Drawing.IconLib
{
    public enum MultiIconFormat
    {
        ICO
    }

    public sealed class MultiIcon
    {
        private const int ResourceTypeIcon = 3;
        private const int ResourceTypeGroupIcon = 14;

        // Each image: the first eight bytes of its directory entry (size, colours, planes, bit count), and its data.
        private readonly List<KeyValuePair<byte[], byte[]>> images = new List<KeyValuePair<byte[], byte[]>>();

        public void Load(string path)
        {
            var bytes = File.ReadAllBytes(path);

            images.Clear();

            if (bytes.Length > 24 && bytes.Take(4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }))
            {
                // An .ico may hold PNG images as they are; 0 stands for a size of 256 or more.
                var width = (byte)(bytes[16] + bytes[17] + bytes[18] > 0 ? 0 : bytes[19]);
                var height = (byte)(bytes[20] + bytes[21] + bytes[22] > 0 ? 0 : bytes[23]);

                images.Add(new KeyValuePair<byte[], byte[]>(new byte[] { width, height, 0, 0, 1, 0, 32, 0 }, bytes));
            }
            else if (bytes.Length > 6 && bytes.Take(4).SequenceEqual(new byte[] { 0, 0, 1, 0 }))
            {
                for (var entry = 6; entry < 6 + 16 * read_uint16(bytes, 4); entry += 16)
                {
                    images.Add(new KeyValuePair<byte[], byte[]>(bytes.Skip(entry).Take(8).ToArray(), bytes.Skip(read_int32(bytes, entry + 12)).Take(read_int32(bytes, entry + 8)).ToArray()));
                }
            }
            else if (bytes.Length > 2 && bytes[0] == 'M' && bytes[1] == 'Z')
            {
                using (var reader = new PEReader(new MemoryStream(bytes)))
                {
                    var resources = reader.GetSectionData(reader.PEHeaders.PEHeader.ResourceTableDirectory.RelativeVirtualAddress).GetContent().ToArray();
                    var group = find_resource(reader, resources, ResourceTypeGroupIcon, null, path);

                    // A group entry is an .ico entry whose last two bytes name the icon resource instead of an offset.
                    for (var entry = 6; entry < 6 + 14 * read_uint16(group, 4); entry += 14)
                    {
                        images.Add(new KeyValuePair<byte[], byte[]>(group.Skip(entry).Take(8).ToArray(), find_resource(reader, resources, ResourceTypeIcon, read_uint16(group, entry + 12), path)));
                    }
                }
            }
            else
            {
                throw new InvalidDataException(path + " is no ICO, PNG or EXE file.");
            }
        }

        public void Save(string path, MultiIconFormat format)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)images.Count);

                var offset = 6 + 16 * images.Count;

                foreach (var image in images)
                {
                    writer.Write(image.Key);
                    writer.Write(image.Value.Length);
                    writer.Write(offset);

                    offset += image.Value.Length;
                }

                foreach (var image in images)
                {
                    writer.Write(image.Value);
                }
            }
        }

        /// <summary>
        /// Walks the resource tree by type, then by name (the first where none is given), then the first language.
        /// </summary>
        private static byte[] find_resource(PEReader reader, byte[] resources, int type, int? name, string path)
        {
            var directory = 0;

            foreach (var wanted in new[] { type, name, null })
            {
                var entries = Enumerable.Range(0, read_uint16(resources, directory + 12) + read_uint16(resources, directory + 14)).Select(index => directory + 16 + 8 * index);
                var entry = entries.Where(candidate => wanted == null || read_int32(resources, candidate) == wanted).DefaultIfEmpty(-1).First();

                if (entry < 0)
                {
                    throw new InvalidDataException(path + " holds no icon.");
                }

                directory = read_int32(resources, entry + 4) & 0x7FFFFFFF;
            }

            return reader.GetSectionData(read_int32(resources, directory)).GetContent(0, read_int32(resources, directory + 4)).ToArray();
        }

        private static int read_uint16(byte[] bytes, int offset)
        {
            return BitConverter.ToUInt16(bytes, offset);
        }

        private static int read_int32(byte[] bytes, int offset)
        {
            return BitConverter.ToInt32(bytes, offset);
        }
    }
}
