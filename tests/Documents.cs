using System.IO;
using System.Text;
using OpenMcdf;
namespace Analysis.Tests
{
    static class Documents
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Writes a compound file with the given streams.
        /// </summary>
        public static string Write(string path, params (string name, byte[] data)[] streams)
        {
            using (RootStorage storage = RootStorage.Create(path))
                foreach (var (name, data) in streams)
                    using (CfbStream stream = storage.CreateStream(name))
                        stream.Write(data, 0, data.Length);
            return path;
        }
        public static byte[] Read(string path, string name)
        {
            using RootStorage storage = RootStorage.OpenRead(path);
            using CfbStream stream = storage.OpenStream(name);
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        public static string Text(string path, string name) => Latin1.GetString(Read(path, name));
        /// <summary>
        /// A new empty folder under the temporary path.
        /// </summary>
        public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
