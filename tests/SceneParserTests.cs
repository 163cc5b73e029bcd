/*
 * Tests SceneParser.TransformScene on a binary scene built with Scene, whose Next property gives
 * the byte offset of the next value written. Each offset is noted before its value is written and
 * read back from the result. Type-19 vectors are mapped as points and re-bounded, type-20 vectors
 * are only turned, and the control points of a named curve are mapped as points. Unknown entity
 * kinds throw, and ReadLeadingDouble returns the scene's scale.
 */
using System;
using App.Strings;
using Xunit;
namespace Analysis.Tests
{
    public class SceneParserTests
    {
        // x -> (0,1,0), y -> (-1,0,0), z -> (0,0,1), then moved by (10,20,30): (x,y,z) -> (10-y, 20+x, 30+z).
        static readonly double[] AxisX = { 0, 1, 0 }, AxisY = { -1, 0, 0 }, AxisZ = { 0, 0, 1 }, Origin = { 10, 20, 30 };

        [Fact]
        public void TransformSceneTurnsBoxesDirectionsAndMarkedControlPoints()
        {
            Scene scene = new Scene(25.4);
            // Two type-19 vectors are written, and they are read back below as a box minimum and
            // maximum.
            int boxMin = scene.Next; scene.Vector(19, 1, 2, 3);
            int boxMax = scene.Next; scene.Vector(19, 4, 5, 6);
            int direction = scene.Next; scene.Vector(20, 1, 0, 0);
            // A curve of degree 1 with two knots of multiplicity 1 has 2 - 1 + 1 = 2 control points.
            scene.Tag(15).Name(StringTable.CachedString269(), 1).Int(0).Int(0, 21).Name(StringTable.CachedString258(), 2).Int(1).Int(2).Double(0).Int(1).Double(1).Int(1);
            int firstPoint = scene.Next; scene.Double(1).Double(2).Double(3);
            // Each double takes 9 bytes, as the +9 and +18 reads show, so the second point starts
            // three doubles (27 bytes) after the first.
            int secondPoint = firstPoint + 27; scene.Double(0).Double(0).Double(0).Double(1).Tag(16);
            byte[] result = SceneParser.TransformScene(scene.End(), AxisX, AxisY, AxisZ, Origin);

            // (1,2,3) -> (8,21,33) and (4,5,6) -> (5,24,36), then min and max per axis.
            Assert.Equal(new double[] { 5, 21, 33 }, Scene.At(result, boxMin));
            Assert.Equal(new double[] { 8, 24, 36 }, Scene.At(result, boxMax));
            // A direction is only turned, not moved: (1,0,0) becomes (0,1,0).
            Assert.Equal(new double[] { 0, 1, 0 }, Scene.At(result, direction));
            // (1,2,3) becomes (10-2, 20+1, 30+3), which is (8,21,33).
            Assert.Equal(8, BitConverter.ToDouble(result, firstPoint));
            Assert.Equal(21, BitConverter.ToDouble(result, firstPoint + 9));
            Assert.Equal(33, BitConverter.ToDouble(result, firstPoint + 18));
            // The second point (0,0,0) lands on the origin, so its x is 10.
            Assert.Equal(10, BitConverter.ToDouble(result, secondPoint));
            // The transform keeps the scale at the start of the scene.
            Assert.Equal(25.4, SceneParser.ReadLeadingDouble(result));
        }

        [Fact]
        public void ReadLeadingDoubleIsZeroWithoutScale() => Assert.Equal(0, SceneParser.ReadLeadingDouble(new byte[40]));

        [Fact]
        public void UnsupportedEntityKindThrowsWithItsName()
        {
            byte[] scene = new Scene(10).Tag(15).Name("spiral", 1).Tag(16).End();
            var error = Assert.Throws<ThumbnailException>(() => SceneParser.TransformScene(scene, AxisX, AxisY, AxisZ, Origin));
            // The message puts the unsupported kind's name between CachedString256 and
            // CachedString257.
            Assert.Equal(StringTable.CachedString256() + "spiral" + StringTable.CachedString257(), error.Message);
        }
    }
}
