using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Strings;
using OpenMcdf;
namespace Analysis
{
    /// <summary>
    /// The points and unit of a document, read from its document text: the unit line
    /// UNIT('name') and the 3-D point records =POINT((x,y,z)); as the stamper writes them.
    /// </summary>
    public class ThumbnailModel
    {
        public string UnitName = StringTable.CachedString36();
        readonly List<double[]> points = new List<double[]>();
        /// <summary>
        /// Null when the document text holds no 3-D point.
        /// </summary>
        public static ThumbnailModel LoadFromFile(string path)
        {
            string text;
            using (RootStorage storage = RootStorage.OpenRead(path))
                text = Encoding.Latin1.GetString(DocumentStamper.ReadStream(storage, StringTable.CachedString33()));
            ThumbnailModel model = new ThumbnailModel();
            string value = StringTable.CachedString146();
            Match unitMatch = Regex.Match(text, Regex.Escape(StringTable.CachedString64()) + value + Regex.Escape(StringTable.CachedString51()));
            if (unitMatch.Success) model.UnitName = unitMatch.Groups[1].Value;
            string separator = Regex.Escape(StringTable.CachedString1());
            foreach (Match pointMatch in Regex.Matches(text, Regex.Escape(StringTable.CachedString84()) + value + separator + value + separator + value + Regex.Escape(StringTable.CachedString85())))
                model.points.Add(new[] { ParseNumber(pointMatch.Groups[1].Value), ParseNumber(pointMatch.Groups[2].Value), ParseNumber(pointMatch.Groups[3].Value) });
            return 0 == model.points.Count ? null : model;
        }
        static double ParseNumber(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// {minX, minY, maxX, maxY} of the points mapped to x * first + y * normal + z * second +
        /// shift, the map that SceneParser.TransformScene applies to positions.
        /// </summary>
        public double[] ComputeBounds(IntVector3 firstPoint, IntVector3 normal, IntVector3 secondPoint, double[] shift)
        {
            double[] bounds = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (double[] point in points)
            {
                double x = point[0] * firstPoint.X + point[1] * normal.X + point[2] * secondPoint.X + shift[0];
                double y = point[0] * firstPoint.Y + point[1] * normal.Y + point[2] * secondPoint.Y + shift[1];
                bounds[0] = Math.Min(bounds[0], x);
                bounds[1] = Math.Min(bounds[1], y);
                bounds[2] = Math.Max(bounds[2], x);
                bounds[3] = Math.Max(bounds[3], y);
            }
            return bounds;
        }
        /// <summary>
        /// Draws each point where it projects on right (across) and up (upward), all points fitted
        /// in with an 8-pixel margin, black on white.
        /// </summary>
        public Bitmap RenderBitmap(int width, int height, IntVector3 view, IntVector3 right, IntVector3 up)
        {
            const int margin = 8;
            var projected = new List<PointF>();
            foreach (double[] point in points)
                projected.Add(new PointF((float)(point[0] * right.X + point[1] * right.Y + point[2] * right.Z), (float)(point[0] * up.X + point[1] * up.Y + point[2] * up.Z)));
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (PointF point in projected)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
            // One scale for both axes keeps the proportions; a flat extent takes the other's scale,
            // and a single point sits in the middle.
            float scaleX = maxX > minX ? (width - 2 * margin) / (maxX - minX) : float.MaxValue, scaleY = maxY > minY ? (height - 2 * margin) / (maxY - minY) : float.MaxValue;
            float scale = Math.Min(scaleX, scaleY);
            if (float.MaxValue == scale) scale = 0;
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                foreach (PointF point in projected)
                {
                    float across = width / 2f + (point.X - (minX + maxX) / 2) * scale, upward = height / 2f - (point.Y - (minY + maxY) / 2) * scale;
                    graphics.FillRectangle(Brushes.Black, across - 1, upward - 1, 3, 3);
                }
            }
            return bitmap;
        }
    }
}
