/*
 * Rewrites the coordinates inside a tagged binary scene buffer using a caller-supplied linear map
 * plus offset, and paints a two-pane preview panel. SceneParser.TransformScene splits the buffer
 * into records with ReadRecords and builds a name table from records that end in an id. It then
 * walks the records with a stack of open entries to find control-point runs and 24-byte vector
 * records. New values go into a clone of the input, so record offsets and lengths stay as parsed,
 * and any structural mismatch raises ThumbnailException. ProjectionPanel draws the renderer's
 * bitmaps side by side, one in the default axes and one in ViewDirection/right/UpDirection, with
 * axis gizmos, and keeps the bitmaps until the view or the panel size changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using App.Strings;

namespace Analysis
{
    public static class SceneParser
    {
        /// <summary>
        /// One parsed record: its type byte plus where its payload sits in the original buffer.
        /// </summary>
        private struct TagRecord
        {
            public byte RecordType;
            /// <summary>
            /// Absolute index of the first payload byte, after the type byte and any length prefix;
            /// rewrites target this offset.
            /// </summary>
            public int Offset;
            /// <summary>
            /// Payload byte count, set only for the length-prefixed types (7, 8, 9, 13, 14, 18);
            /// zero for the others.
            /// </summary>
            public int Length;
            /// <summary>
            /// Filled only for types 4, 12 and 21, which carry one little-endian Int32.
            /// </summary>
            public int IntValue;
            /// <summary>
            /// Filled only for type 6; it keeps the value read from the input even after the output
            /// is rewritten.
            /// </summary>
            public double DoubleValue;
        }

        /// <summary>
        /// Scans records from the first occurrence of the start marker and stops at the first
        /// type-13 record whose payload contains the end marker; start receives the marker's index.
        /// </summary>
        private static List<TagRecord> ReadRecords(byte[] data, out int start)
        {
            start = IndexOf(data, Encoding.ASCII.GetBytes(StringTable.CachedString248()));
            if (start < 0) throw new ThumbnailException(StringTable.CachedString249());
            List<TagRecord> records = new List<TagRecord>();
            int position = start;
            byte[] endMarker = Encoding.ASCII.GetBytes(StringTable.CachedString250());
            while (position < data.Length)
            {
                // The type byte decides the payload layout; position always ends just past the
                // payload.
                TagRecord record = new TagRecord { RecordType = data[position++] };
                switch (record.RecordType)
                {
                    // Length prefix is one byte, so payloads are 0 to 255 bytes; e.g. prefix 6 at
                    // index 100 gives Offset 101 and next position 107.
                    case 7 or 13 or 14 or 18:
                        record.Length = data[position++];
                        record.Offset = position;
                        position += record.Length;
                        break;

                    // Two-byte little-endian length prefix.
                    case 8:
                        record.Length = BitConverter.ToUInt16(data, position);
                        position += 2;
                        record.Offset = position;
                        position += record.Length;
                        break;

                    case 9:
                        record.Length = BitConverter.ToInt32(data, position);
                        position += 4;
                        record.Offset = position;
                        position += record.Length;
                        break;

                    // Fixed four-byte integer payload, kept in IntValue.
                    case 4 or 12 or 21:
                        record.Offset = position;
                        record.IntValue = BitConverter.ToInt32(data, position);
                        position += 4;
                        break;

                    case 6:
                        record.Offset = position;
                        record.DoubleValue = BitConverter.ToDouble(data, position);
                        position += 8;
                        break;

                    // Three consecutive doubles, read at Offset, Offset+8 and Offset+16 by
                    // TransformScene.
                    case 19 or 20:
                        record.Offset = position;
                        position += 24;
                        break;

                    // These types have no payload; Offset equals the next record's start.
                    case 10 or 11 or 15 or 16 or 17:
                        record.Offset = position;
                        break;

                    case 1:
                        record.Offset = position;
                        position++;
                        break;

                    case 3:
                        record.Offset = position;
                        position += 2;
                        break;

                    case 5:
                        record.Offset = position;
                        position += 4;
                        break;

                    case 22:
                        record.Offset = position;
                        position += 8;
                        break;

                    default:
                        throw new ThumbnailException($"{StringTable.CachedString251()}{record.RecordType.ToString(StringTable.CachedString131())}{StringTable.CachedString252()}{position - 1}");
                }
                // Rejects a payload whose declared length is negative or runs past the end of the
                // buffer; the unsigned compare also catches a length so large that position wraps.
                if (record.Length < 0 || (uint)position > data.Length) throw new ThumbnailException(StringTable.CachedString253());
                records.Add(record);
                // The end-marker search is limited to this record's payload, so a marker inside
                // another record type does not end the scan.
                if (record.RecordType == 13 && IndexOf(data, endMarker, record.Offset, record.Offset + record.Length) >= 0) return records;
            }
            // Running off the buffer without seeing the end marker is an error rather than a
            // partial result.
            throw new ThumbnailException(StringTable.CachedString254());
        }

        /// <summary>
        /// Entry kinds that a type-15 record may name; any other kind aborts the transform.
        /// </summary>
        private static readonly HashSet<string> SupportedTypes = [StringTable.CachedString267(), StringTable.CachedString269(), StringTable.CachedString270(), StringTable.CachedString271(), StringTable.CachedString265(), StringTable.CachedString266(), StringTable.CachedString263(), StringTable.CachedString272()];

        /// <summary>
        /// Shared by all helpers by ref: Data is read-only input, Output is the clone that receives
        /// every rewrite.
        /// </summary>
        private struct ParseState
        {
            public byte[] Data;
            /// <summary>
            /// Maps the trailing Int32 id of a name record to its Latin-1 text; a later record with
            /// the same id replaces the earlier text.
            /// </summary>
            public Dictionary<int, string> Strings;
            /// <summary>
            /// Images of the unit X, Y and Z axes and the translation applied by TransformPoint.
            /// </summary>
            public double[] AxisX, AxisY, AxisZ, Origin;
            public List<TagRecord> Records;
            public byte[] Output;
        }

        /// <summary>
        /// Returns a copy of data with control points and vector records remapped; the input array
        /// itself is never written.
        /// </summary>
        public static byte[] TransformScene(byte[] data, double[] axisX, double[] axisY, double[] axisZ, double[] origin)
        {
            ParseState state = new()
            {
                Data = data,
                AxisX = axisX,
                AxisY = axisY,
                AxisZ = axisZ,
                Origin = origin
            };
            state.Records = ReadRecords(state.Data, out _);
            // Writes only overwrite 8-byte doubles in place, so a same-sized clone keeps every
            // parsed Offset valid.
            state.Output = (byte[])state.Data.Clone();
            state.Strings = new Dictionary<int, string>();
            foreach (var record in state.Records)
            {
                // A name record's payload is text, byte 37, then an Int32 id; e.g. length 10 means
                // 5 text bytes, the 37 at Offset+5 and the id at Offset+6.
                if ((record.RecordType == 13 || record.RecordType == 14) && record.Length > 5 && state.Data[record.Offset + record.Length - 5] == 37)
                {
                    state.Strings[BitConverter.ToInt32(state.Data, record.Offset + record.Length - 4)] = Encoding.Latin1.GetString(state.Data, record.Offset, record.Length - 5);
                }
            }
            // One entry per open type-15 record: its kind and whether its coordinate name has
            // already been seen or needs no transform.
            Stack<(string kind, bool handled)> stack = new();
            List<(int index, int group)> positions = [];
            // Counts type-17 records so that vector records can be paired only within the same
            // group.
            int group = 0;
            for (int index = 0; index < state.Records.Count; index++)
            {
                TagRecord record = state.Records[index];
                switch (record.RecordType)
                {
                    case 15:
                        // A type-15 record must be followed directly by a type-13 record naming
                        // its kind.
                        if (index + 1 >= state.Records.Count || state.Records[index + 1].RecordType != 13) throw new ThumbnailException(StringTable.CachedString255());

                        string kind = ResolveName(state.Records[index + 1], ref state);
                        if (kind == null || !SupportedTypes.Contains(kind)) throw new ThumbnailException(StringTable.CachedString256() + kind + StringTable.CachedString257());

                        // The entry is marked only when records 2 to 4 ahead are an int, a type-21
                        // record and one of the three coordinate names.
                        bool marked = index + 4 < state.Records.Count && state.Records[index + 2].RecordType == 4 && state.Records[index + 3].RecordType == 21 && (state.Records[index + 4].RecordType == 13 || state.Records[index + 4].RecordType == 14)
                            && (ResolveName(state.Records[index + 4], ref state) == StringTable.CachedString258() || ResolveName(state.Records[index + 4], ref state) == StringTable.CachedString259() || ResolveName(state.Records[index + 4], ref state) == StringTable.CachedString260());

                        // Unmarked entries start as handled, so a coordinate name appearing inside
                        // them later never triggers a transform.
                        bool handled = !marked;

                        stack.Push((kind, handled));
                        // Skips the kind record so that case 13 does not treat it as a coordinate
                        // name.
                        index++;
                        break;

                    case 16:
                        if (stack.Count == 0) throw new ThumbnailException(StringTable.CachedString261());
                        stack.Pop();
                        break;

                    // A type-17 record separates groups of vector records for the min/max pairing
                    // below.
                    case 17:
                        group++;
                        break;

                    case 19 or 20:
                        positions.Add((index, group));
                        break;

                    // Only the first coordinate name inside a marked entry rewrites anything; the
                    // entry is re-pushed as handled.
                    case 13 or 14:
                        string name = ResolveName(record, ref state);
                        if (name == StringTable.CachedString258() || name == StringTable.CachedString259() || name == StringTable.CachedString260())
                        {
                            if (stack.Count == 0) throw new ThumbnailException(StringTable.CachedString262());
                            (string kind, bool handled) entry = stack.Pop();
                            var transform = !entry.handled;
                            // This kind is accepted by SupportedTypes but rejected once it carries
                            // a coordinate name.
                            if (entry.kind == StringTable.CachedString263()) throw new ThumbnailException(StringTable.CachedString264());
                            stack.Push((entry.kind, true));
                            // The third name and the two excluded kinds only mark the entry; no
                            // control points are rewritten.
                            if (transform && name != StringTable.CachedString260() && entry.kind != StringTable.CachedString265() && entry.kind != StringTable.CachedString266())
                            {
                                // Each control point spans three doubles plus one further record
                                // for the name other than the first, which TransformControlPoints
                                // steps over.
                                int stride = name == StringTable.CachedString258() ? 3 : 4;
                                if (entry.kind == StringTable.CachedString267())
                                {
                                    // Two-direction layout: both degrees follow the name record,
                                    // then any type-21 records, then two knot counts, then the
                                    // knot lists.
                                    int degreeU = ReadInt(index + 1, ref state), degreeV = ReadInt(index + 2, ref state);
                                    int cursor = index + 3;
                                    while (state.Records[cursor].RecordType == 21) cursor++;
                                    int knotCountU = ReadInt(cursor, ref state);
                                    int knotCountV = ReadInt(cursor + 1, ref state);
                                    cursor += 2;
                                    // Each knot is a double followed by an int multiplicity, and
                                    // the totals are the sums; e.g. multiplicities 3, 1, 3 give 7.
                                    int knotsU = SumMultiplicities(ref cursor, knotCountU, ref state), knotsV = SumMultiplicities(ref cursor, knotCountV, ref state);
                                    // Point count per direction is total multiplicity minus degree
                                    // plus one; with totals 7 and 5 and degrees 2 and 1 that is 6
                                    // × 5 = 30 points.
                                    TransformControlPoints(cursor, (knotsU - degreeU + 1) * (knotsV - degreeV + 1), stride, ref state);
                                }
                                else
                                {
                                    // Single-direction layout: one degree, type-21 records, one
                                    // knot count, then knot/multiplicity pairs.
                                    int degree = ReadInt(index + 1, ref state);
                                    int cursor = index + 2;
                                    while (state.Records[cursor].RecordType == 21) cursor++;
                                    int knotCount = ReadInt(cursor, ref state);
                                    cursor++;
                                    int knots = SumMultiplicities(ref cursor, knotCount, ref state);
                                    TransformControlPoints(cursor, knots - degree + 1, stride, ref state);
                                }
                            }
                        }
                        break;
                }
            }
            // Every type-15 record must have a matching type-16 record by the end.
            if (stack.Count != 0) throw new ThumbnailException(StringTable.CachedString268());
            double[][] transformed = new double[positions.Count][];
            for (int n = 0; n < positions.Count; n++)
            {
                TagRecord vectorRecord = state.Records[positions[n].index];
                // Type 19 is translated as well as rotated; type 20 only gets the linear part, so
                // Origin does not move it.
                transformed[n] = TransformPoint(BitConverter.ToDouble(state.Data, vectorRecord.Offset), BitConverter.ToDouble(state.Data, vectorRecord.Offset + 8), BitConverter.ToDouble(state.Data, vectorRecord.Offset + 16), vectorRecord.RecordType == 19, ref state);
            }
            for (int n = 0; n + 1 < positions.Count; n++)
            {
                var (first, firstGroup) = positions[n];
                var (second, secondGroup) = positions[n + 1];
                // Two type-19 records adjacent in the record list and in the same group are
                // treated as a corner pair.
                if (state.Records[first].RecordType == 19 && state.Records[second].RecordType == 19 && firstGroup == secondGroup && second == first + 1)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // After the map the corners can swap, so each axis is re-sorted; e.g.
                        // (2,-1,0) and (-3,4,1) become (-3,-1,0) and (2,4,1).
                        double min = Math.Min(transformed[n][axis], transformed[n + 1][axis]), max = Math.Max(transformed[n][axis], transformed[n + 1][axis]);
                        transformed[n][axis] = min;
                        transformed[n + 1][axis] = max;
                    }
                    // Skips the second corner so that it is not paired again with the next vector.
                    n++;
                }
            }
            for (int n = 0; n < positions.Count; n++)
            {
                int offset = state.Records[positions[n].index].Offset;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Each of the three doubles is written back at the record's own offset in the
                    // output.
                    BitConverter.TryWriteBytes(new Span<byte>(state.Output, offset + 8 * axis, 8), transformed[n][axis]);
                }
            }
            return state.Output;
        }

        /// <summary>
        /// Naive forward search for pattern in data over [from, to), with to &lt; 0 meaning the
        /// whole array; returns -1 when nothing fits.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int from = 0, int to = -1)
        {
            if (to < 0) to = data.Length;
            // The bound keeps the whole pattern inside the range, so a match may not cross to.
            for (int start = from; start <= to - pattern.Length; start++)
            {
                int matched = 0;
                while (matched < pattern.Length && data[start + matched] == pattern[matched]) matched++;
                if (matched == pattern.Length) return start;
            }
            return -1;
        }

        /// <summary>
        /// Returns null when the record lacks the trailing 37/id layout or the id was never
        /// registered; only the id is used, so a short record can refer to text defined elsewhere.
        /// </summary>
        private static string ResolveName(TagRecord record, ref ParseState state)
        {
            if (record.Length < 5 || state.Data[record.Offset + record.Length - 5] != 37) return null;
            return state.Strings.TryGetValue(BitConverter.ToInt32(state.Data, record.Offset + record.Length - 4), out string name) ? name : null;
        }

        /// <summary>
        /// Computes x·AxisX + y·AxisY + z·AxisZ (+ Origin when translate is set); e.g. axes
        /// (0,1,0), (-1,0,0), (0,0,1) with Origin (10,0,0) map (1,2,3) to (8,1,3), or to (-2,1,3)
        /// without translation.
        /// </summary>
        private static double[] TransformPoint(double x, double y, double z, bool translate, ref ParseState state)
        {
            double[] result = new double[3];
            for (int axis = 0; axis < 3; axis++)
            {
                result[axis] = x * state.AxisX[axis] + y * state.AxisY[axis] + z * state.AxisZ[axis] + (translate ? state.Origin[axis] : 0);
                // Near-zero results from rotation rounding are snapped to exactly zero.
                if (Math.Abs(result[axis]) < 1e-15) result[axis] = 0;
            }
            return result;
        }

        /// <summary>
        /// Rewrites count points starting at record index first, each made of three type-6 records,
        /// and advances by stride records per point; the coordinates come from the parsed
        /// DoubleValue, not from Output.
        /// </summary>
        private static void TransformControlPoints(int first, int count, int stride, ref ParseState state)
        {
            for (int n = 0; n < count; n++)
            {
                for (int axis = 0; axis < 3; axis++)
                    if (state.Records[first + axis].RecordType != 6) throw new ThumbnailException(StringTable.CachedString273());
                double[] point = TransformPoint(state.Records[first].DoubleValue, state.Records[first + 1].DoubleValue, state.Records[first + 2].DoubleValue, true, ref state);
                for (int axis = 0; axis < 3; axis++) BitConverter.TryWriteBytes(new Span<byte>(state.Output, state.Records[first + axis].Offset, 8), point[axis]);
                // With stride 4, the fourth record of each point is skipped and left unchanged.
                first += stride;
            }
            // The record just past the last point must also be a double, so a count too small or
            // too large for the data is rejected.
            if (state.Records[first].RecordType != 6) throw new ThumbnailException(StringTable.CachedString274());
        }

        /// <summary>
        /// Throws unless the record at index is a type-4 integer.
        /// </summary>
        private static int ReadInt(int index, ref ParseState state)
        {
            if (state.Records[index].RecordType != 4) throw new ThumbnailException(StringTable.CachedString275());
            return state.Records[index].IntValue;
        }

        /// <summary>
        /// Reads count knot/multiplicity pairs from cursor and leaves cursor just past them, e.g.
        /// count 3 advances it by 6.
        /// </summary>
        private static int SumMultiplicities(ref int cursor, int count, ref ParseState state)
        {
            int total = 0;
            for (int n = 0; n < count; n++)
            {
                if (state.Records[cursor].RecordType != 6) throw new ThumbnailException(StringTable.CachedString276());
                total += ReadInt(++cursor, ref state);
                ++cursor;
            }
            return total;
        }

        /// <summary>
        /// Returns the first type-6 double found after the type-7 records at a fixed start, or 0
        /// when none is there or reading fails.
        /// </summary>
        public static double ReadLeadingDouble(byte[] data)
        {
            try
            {
                // Skips type-7 records, each being a type byte, a length byte and that many
                // payload bytes.
                int position = 31;
                while (position < data.Length && data[position] == 7) position += 2 + data[position + 1];
                // Needs the type byte plus eight payload bytes inside the buffer before decoding.
                if (position + 9 <= data.Length && data[position] == 6) return BitConverter.ToDouble(data, position + 1);
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// Panel showing the same model twice: left in the default axes, right seen along ViewDirection
    /// with UpDirection up.
    /// </summary>
    public class ProjectionPanel : Panel
    {
        public IntVector3 ViewDirection = new(1, 0, 0), UpDirection = new(0, 0, 1);
        public string LeftTitle = StringTable.CachedString36(), RightTitle = StringTable.CachedString36(), ErrorMessage = StringTable.CachedString36();
        private ThumbnailModel renderer;
        public ThumbnailModel GetRenderer() => renderer;
        /// <summary>
        /// Disposes the cached bitmaps and resets the cache key, so the next paint renders the new
        /// model.
        /// </summary>
        public void SetRenderer(ThumbnailModel model)
        {
            renderer = model;
            leftBitmap?.Dispose(); rightBitmap?.Dispose();
            leftBitmap = rightBitmap = null; cacheKey = StringTable.CachedString36(); Invalidate();
        }
        private Bitmap leftBitmap, rightBitmap;
        private string cacheKey = StringTable.CachedString36();
        private static readonly Color XAxisColor = Color.FromArgb(200, 40, 40),
            YAxisColor = Color.FromArgb(22, 163, 74),
            ZAxisColor = Color.FromArgb(0, 114, 206);

        public ProjectionPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int half = ClientSize.Width / 2, height = ClientSize.Height;
            using Pen divider = new(Color.Gainsboro);
            graphics.DrawLine(divider, half, 8, half, height - 8);
            using Font titleFont = new(Font.FontFamily, 9);
            using SolidBrush titleBrush = new(Color.DimGray);
            graphics.DrawString(LeftTitle, titleFont, titleBrush, 8, 6);
            graphics.DrawString(RightTitle, titleFont, titleBrush, half + 8, 6);
            // The right-hand axis is Cross(UpDirection, ViewDirection); a zero result means no
            // right view can be built.
            IntVector3 right = IntVector3.Cross(UpDirection, ViewDirection);
            bool valid = !right.IsZero();
            if (renderer != null)
            {
                Rectangle leftRect = new(4, 24, half - 8, height - 28), rightRect = new(half + 4, 24, half - 8, height - 28);
                // Both panes share one size, so the key holds the directions and the left pane's
                // size only.
                string key = $"{ViewDirection}{UpDirection}{leftRect.Width}{StringTable.CachedString277()}{leftRect.Height}";
                if (key != cacheKey)
                {
                    leftBitmap?.Dispose(); rightBitmap?.Dispose();
                    // The left bitmap always uses the identity axes; only the right one depends on
                    // the view settings.
                    leftBitmap = renderer.RenderBitmap(leftRect.Width, leftRect.Height, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
                    // When the axis triple is degenerate no right bitmap is made, and the error
                    // text is drawn instead.
                    rightBitmap = valid ? renderer.RenderBitmap(rightRect.Width, rightRect.Height, ViewDirection, right, UpDirection) : null;
                    cacheKey = key;
                }
                graphics.DrawImage(leftBitmap, leftRect.Location);
                float axisLength = 16;
                // The smaller corner gizmos use font size 8, which also selects the thinner pen in
                // DrawAxes.
                DrawAxes(graphics, new PointF(30, height - 30), axisLength, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 8);
                if (rightBitmap != null)
                {
                    graphics.DrawImage(rightBitmap, rightRect.Location);
                    DrawAxes(graphics, new PointF(half + 30, height - 30), axisLength, ViewDirection, right, UpDirection, 8);
                }
            }
            else
            {
                // Without a renderer only larger gizmos are drawn, centred in each pane and sized
                // from the smaller of pane width and height.
                PointF leftCenter = new(half / 2f, height / 2f + 20), rightCenter = new(half + half / 2f, height / 2f + 20);
                float radius = Math.Min(half, height) * 0.27f;
                DrawAxes(graphics, leftCenter, radius, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 10);
                if (valid) DrawAxes(graphics, rightCenter, radius, ViewDirection, right, UpDirection, 10);
            }
            if (!valid)
            {
                using SolidBrush errorBrush = new(Color.Firebrick);
                RectangleF errorRect = new(half + 8, height / 2f - 10, half - 16, 40);
                graphics.DrawString(ErrorMessage, titleFont, errorBrush, errorRect);
            }
        }

        private static PointF Project(PointF origin, float scale, IntVector3 axis)
        {
            // Oblique 2D projection with 0.866 and 0.5 for a 30° tilt: with scale 16, X maps to
            // (+13.9,+8), Y to (0,-16) and Z to (-13.9,+8) relative to origin.
            return new PointF(origin.X + (axis.X - axis.Z) * 0.866f * scale, origin.Y + (-axis.Y + (axis.X + axis.Z) * 0.5f) * scale);
        }

        private void DrawAxes(Graphics graphics, PointF origin, float length, IntVector3 xAxis, IntVector3 yAxis, IntVector3 zAxis, float fontSize)
        {
            using Font labelFont = new Font(Font.FontFamily, fontSize, FontStyle.Bold);
            // The fixed colors and labels stay with the first, second and third argument, whatever
            // direction each one holds.
            foreach ((IntVector3 axis, Color color, string label) in new[] { (xAxis, XAxisColor, StringTable.CachedString152()), (yAxis, YAxisColor, StringTable.CachedString153()), (zAxis, ZAxisColor, StringTable.CachedString154()) })
            {
                PointF tip = Project(origin, length, axis);
                using AdjustableArrowCap arrowCap = new(4f, 5f);
                using Pen pen = new(color, fontSize < 10 ? 2f : 3f) { CustomEndCap = arrowCap };
                graphics.DrawLine(pen, origin, tip);
                // Labels sit 28% beyond the arrow tip and are centred on that point using their
                // measured size.
                PointF labelPoint = Project(origin, length * 1.28f, axis);
                SizeF labelSize = graphics.MeasureString(label, labelFont);
                using SolidBrush labelBrush = new(color);
                graphics.DrawString(label, labelFont, labelBrush, labelPoint.X - labelSize.Width / 2f, labelPoint.Y - labelSize.Height / 2f);
            }
        }
    }
}
