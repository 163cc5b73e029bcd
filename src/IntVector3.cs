/*
 * Holds an integer 3D direction with a right-handed cross product, a zero test and a text form
 * that writes each component with the invariant culture between cached separator strings, so
 * output does not change with the machine's locale.
 */
using System.Globalization;
using App.Strings;
namespace Analysis
{
    public struct IntVector3
    {
        public int X, Y, Z;
        public IntVector3(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        /// <summary>
        /// Right-handed: Cross((1,0,0), (0,1,0)) is (0,0,1).
        /// </summary>
        public static IntVector3 Cross(IntVector3 a, IntVector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        /// <summary>
        /// Cross of two parallel directions gives the zero vector, e.g. Cross((0,1,0), (0,2,0)) is
        /// (0,0,0), so this is the check that catches a parallel or zero pair.
        /// </summary>
        public bool IsZero() => 0 == X && 0 == Y && 0 == Z;
        /// <summary>
        /// The form of the document text's direction records. Example: "(1,0,-1)".
        /// </summary>
        public override string ToString() => StringTable.CachedString0() + X.ToString(CultureInfo.InvariantCulture) + StringTable.CachedString1() + Y.ToString(CultureInfo.InvariantCulture) + StringTable.CachedString1() + Z.ToString(CultureInfo.InvariantCulture) + StringTable.CachedString2();
    }
}
