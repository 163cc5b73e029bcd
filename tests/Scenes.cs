using System;
using System.IO;
using System.Text;
using App.Strings;
namespace Analysis.Tests
{
    /// <summary>
    /// Writes a scene as SceneParser reads it: a 31-byte header with the version at offset 15, the
    /// start marker, the scale as a type-6 double, the records, and the end marker.
    /// </summary>
    class Scene
    {
        readonly MemoryStream data = new MemoryStream();
        public Scene(double scale, int version = 3400)
        {
            byte[] header = new byte[31];
            BitConverter.GetBytes(version).CopyTo(header, 15);
            data.Write(header, 0, header.Length);
            Bytes(Encoding.ASCII.GetBytes(StringTable.CachedString248()));
            Double(scale);
        }
        Scene Bytes(params byte[] bytes)
        {
            data.Write(bytes, 0, bytes.Length);
            return this;
        }
        public Scene Tag(byte type) => Bytes(type);
        public Scene Double(double value) => Bytes(6).Bytes(BitConverter.GetBytes(value));
        public Scene Int(int value, byte type = 4) => Bytes(type).Bytes(BitConverter.GetBytes(value));
        public Scene Vector(byte type, double x, double y, double z) => Bytes(type).Bytes(BitConverter.GetBytes(x)).Bytes(BitConverter.GetBytes(y)).Bytes(BitConverter.GetBytes(z));
        /// <summary>
        /// A type-13 name record: the name, byte 37 and the id it is known by.
        /// </summary>
        public Scene Name(string name, int id)
        {
            byte[] text = Encoding.ASCII.GetBytes(name);
            return Bytes(13, (byte)(text.Length + 5)).Bytes(text).Bytes(37).Bytes(BitConverter.GetBytes(id));
        }
        public byte[] End()
        {
            byte[] marker = Encoding.ASCII.GetBytes(StringTable.CachedString250());
            Bytes(13, (byte)marker.Length).Bytes(marker);
            return data.ToArray();
        }
        /// <summary>
        /// Where the next record's payload will start.
        /// </summary>
        public int Next => (int)data.Length + 1;
        public static double[] At(byte[] scene, int offset) => new[] { BitConverter.ToDouble(scene, offset), BitConverter.ToDouble(scene, offset + 8), BitConverter.ToDouble(scene, offset + 16) };
    }
}
