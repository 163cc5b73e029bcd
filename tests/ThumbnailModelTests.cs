using System.Drawing;
using Xunit;
namespace Analysis.Tests
{
    public class ThumbnailModelTests
    {
        [Fact]
        public void LoadsUnitAndPointsForBoundsAndBitmap()
        {
            string text = "HEAD;PROV=T1\n@BODY\n#1=UNIT('inch');\n#2=POINT((0.,0.,0.));\n#3=POINT((2.,1.,0.));\n#4=POINT((5.,6.));\n@END\n";
            ThumbnailModel model = ThumbnailModel.LoadFromFile(Documents.WithText(text));

            Assert.Equal("inch", model.UnitName);
            // x -> (0,1,0), y -> (-1,0,0), then moved by (1,1): (2,1,0) lands at (0,3); the 2-D point is no model point.
            Assert.Equal(new double[] { 0, 1, 1, 3 }, model.ComputeBounds(new(0, 1, 0), new(-1, 0, 0), new(0, 0, 1), new double[] { 1, 1, 0 }));
            using Bitmap bitmap = model.RenderBitmap(40, 30, new(1, 0, 0), new(1, 0, 0), new(0, 1, 0));
            Assert.Equal(new Size(40, 30), bitmap.Size);
            // Fitted with an 8-pixel margin: (0,0) at the lower left, (2,1) at the upper right.
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(8, 21).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(31, 8).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(20, 15).ToArgb());
        }

        [Fact]
        public void DocumentWithoutPointsGivesNoModel()
        {
            Assert.Null(ThumbnailModel.LoadFromFile(Documents.WithText("#1=UNIT('cm');")));
        }
    }
}
