/*
 * Renders a ProjectionPanel into a bitmap with DrawToBitmap and compares the pure black model
 * pixels of its left and right halves. With the default view (1,0,0) and up (0,0,1) the halves
 * match, and a new ViewDirection changes the right half. With parallel directions the right half
 * shows a red error instead of the model, and with no renderer both halves show axis gizmos.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;
namespace Analysis.Tests
{
    public class ProjectionPanelTests
    {
        // The border takes one pixel on each side, so the halves are 199 pixels wide.
        const int Width = 400, Height = 200, Half = (Width - 2) / 2;

        static Bitmap Paint(ProjectionPanel panel)
        {
            Bitmap bitmap = new Bitmap(panel.Width, panel.Height);
            panel.DrawToBitmap(bitmap, new Rectangle(0, 0, panel.Width, panel.Height));
            return bitmap;
        }

        /// <summary>
        /// The black pixels (model points) of one half, relative to that half's left edge.
        /// </summary>
        static HashSet<Point> Points(Bitmap bitmap, int left)
        {
            var points = new HashSet<Point>();
            for (int x = left; x < left + Half; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    if (Color.Black.ToArgb() == bitmap.GetPixel(x, y).ToArgb()) points.Add(new Point(x - left, y));
            return points;
        }

        static ThumbnailModel Model()
        {
            // Three points along the x, y and z directions, so every view direction shows a
            // distinct outline.
            string text = "#1=UNIT('mm');#2=POINT((0.,0.,0.));#3=POINT((2.,1.,0.));#4=POINT((0.,0.,3.));";
            return ThumbnailModel.LoadFromFile(Documents.WithText(text));
        }

        [Fact]
        public void ShowsTheModelInBothFramesAndRendersAgainForNewDirections()
        {
            using ProjectionPanel panel = new ProjectionPanel { Size = new Size(Width, Height) };
            panel.SetRenderer(Model());
            using (Bitmap bitmap = Paint(panel))
            {
                // View (1,0,0) and up (0,0,1) are the model's own frame: both halves alike.
                Assert.NotEmpty(Points(bitmap, 0));
                Assert.Equal(Points(bitmap, 0), Points(bitmap, Half));
            }
            // Only the view changes here, so the left half keeps the model frame while the right
            // half must now differ from it.
            panel.ViewDirection = new(0, 1, 0);
            using (Bitmap bitmap = Paint(panel))
            {
                HashSet<Point> left = Points(bitmap, 0), right = Points(bitmap, Half);
                Assert.NotEmpty(right);
                Assert.NotEqual(left, right);
            }
        }

        [Fact]
        public void ParallelDirectionsShowTheErrorAndNoModelShowsLargeGizmos()
        {
            using ProjectionPanel panel = new ProjectionPanel { Size = new Size(Width, Height), ErrorMessage = "parallel", UpDirection = new(2, 0, 0) };
            panel.SetRenderer(Model());
            using (Bitmap bitmap = Paint(panel))
            {
                Assert.NotEmpty(Points(bitmap, 0));
                Assert.Empty(Points(bitmap, Half));
                // A strongly red pixel in the right half stands for the drawn ErrorMessage.
                Assert.Contains(Pixels(bitmap, Half, Width), color => color.R > 150 && color.G < 80 && color.B < 80);
            }
            panel.SetRenderer(null);
            panel.UpDirection = new(0, 0, 1);
            using (Bitmap bitmap = Paint(panel))
            {
                // The Y axis of each gizmo points up from its centre, 27% of the height long.
                foreach (int centre in new[] { Half / 2, Half + Half / 2 })
                    Assert.Contains(Pixels(bitmap, centre - 2, centre + 3, Height / 2 + 20 - 45, Height / 2 + 20 - 10), color => color.G > 120 && color.R < 80 && color.B < 120);
            }
        }

        /// <summary>
        /// By default this walks the full height; pixels are yielded lazily as Assert.Contains
        /// scans them.
        /// </summary>
        static IEnumerable<Color> Pixels(Bitmap bitmap, int left, int right, int top = 0, int bottom = Height)
        {
            for (int x = left; x < right; x++)
                for (int y = top; y < bottom; y++)
                    yield return bitmap.GetPixel(x, y);
        }
    }
}
