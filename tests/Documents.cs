using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Strings;
using OpenMcdf;
namespace Analysis.Tests
{
    static class Documents
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// A source's document text: a name in both forms, a unit, two 3-D points (the model),
        /// variable entries with two known keys and one other, and a checksum.
        /// </summary>
        public const string SourceText = "HEAD;PROV=S1\n@BODY\n#1=ROOT(#2);\n#2=CHILDREN((#3,#4));\n#3=NAME('Part');\n#4=FILE('Part',#3);\n#5=UNIT('inch');\n#6=POINT((0.,0.,0.));\n#7=POINT((2.,1.,0.));\n#8=REAL('length',12.5);\n#9=REAL('width',3.);\n#10=REAL('other',1.);\n#11=CHECKSUM('77');\n@END\n";
        public static byte[] Prefixed(string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            return new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }.Concat(bytes).ToArray();
        }
        /// <summary>
        /// The view text that names camera "cam1" and the place of folder/Part.mdoc, or place.
        /// </summary>
        public static string ViewText(string folder, string place = null) => StringTable.CachedString28() + "cam1" + StringTable.CachedString29() + "C" + StringTable.CachedString30() + (place ?? folder + "/Part") + StringTable.CachedString31() + "SRC";
        /// <summary>
        /// Writes folder/Part.mdoc with the given constraint or preview scene. A preview source also
        /// gets the driven stream (unless driven is false) and the preview records with its name.
        /// </summary>
        public static string Source(string folder, byte[] constraints = null, byte[] preview = null, string viewText = null, string unit = "inch", bool driven = true)
        {
            var streams = new List<(string, byte[])> { (StringTable.CachedString13(), Prefixed(viewText ?? ViewText(folder))), (StringTable.CachedString33(), Latin1.GetBytes(SourceText.Replace("inch", unit))) };
            if (null != constraints) streams.Add((StringTable.CachedString17(), constraints));
            if (null != preview) streams.Add((StringTable.CachedString18(), preview));
            if (null != preview) streams.Add((StringTable.CachedString68(), Prefixed("cam").Concat(Latin1.GetBytes(StringTable.CachedString69())).Concat(Prefixed("Part")).ToArray()));
            if (null != preview && driven) streams.Add((StringTable.CachedString71(), Latin1.GetBytes("driven")));
            return Write(Path.Combine(folder, "Part" + StringTable.CachedString8()), streams.ToArray());
        }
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
        /// <summary>
        /// Writes a document that holds only the given document text, in a new folder.
        /// </summary>
        public static string WithText(string text) => Write(Path.Combine(Folder(), "Model" + StringTable.CachedString8()), (StringTable.CachedString33(), Latin1.GetBytes(text)));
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
