/*
 * Produces a transformed copy of a compound-file document. CreateStampedCopy checks the source,
 * reads a length-prefixed view text and two optional binary streams, and transforms the scene data
 * with two points, their cross product and an offset. If only preview data exists and it
 * transforms, CreateCopyFromPreview copies the source file and patches it in place. Otherwise an
 * embedded template is written to the target, and its streams are rebuilt by replacing fragments,
 * merging variable entries from the source and inserting marker entries sized by
 * ComputeModelBounds. The static fields Mode and LastOutcome are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using App.Strings;
using OpenMcdf;
namespace Analysis
{
    public static class DocumentStamper
    {
        /// <summary>
        /// Latin-1 maps each byte 0–255 to the char with the same code, so stream bytes decoded
        /// here and encoded back come out unchanged. The byte-offset record editing in
        /// ReplaceRecord depends on that.
        /// </summary>
        static readonly Encoding TextEncoding = Encoding.Latin1;
        /// <summary>
        /// Written only when a copy succeeds. It is Unset when transformed scene data was stored
        /// and Secondary when the constraint stream had to be emptied. A call that throws leaves
        /// the previous value.
        /// </summary>
        public static Mode LastOutcome;
        /// <summary>
        /// Any nonzero value makes Localize return its second argument, so every message below
        /// switches between its two texts.
        /// </summary>
        public static int Mode;
        static string Localize(string defaultText, string alternateText) => 0 != Mode ? alternateText : defaultText;
        /// <summary>
        /// Returns the full path of the written copy. Every validation failure throws before a
        /// target file exists. Later failures delete the partial target and rethrow.
        /// </summary>
        public static string CreateStampedCopy(string sourcePath, IntVector3 firstPoint, IntVector3 secondPoint, double[] offset = null, string targetPath = null, string suffix = @"_ausgerichtet")
        {
            // Normalizes the path first, because SplitPath later requires a drive letter at index
            // 0 and ':' at index 1.
            sourcePath = Path.GetFullPath(sourcePath);
            if (!File.Exists(sourcePath)) throw new FileNotFoundException(Localize(StringTable.CachedString6(), StringTable.CachedString7()), sourcePath);
            if (!sourcePath.EndsWith(StringTable.CachedString8(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Localize(StringTable.CachedString9(), StringTable.CachedString10()));

            // The operand order matters: swapping the two points would reverse the normal. A zero
            // result stops the call here, before anything is read or written.
            IntVector3 normal = IntVector3.Cross(secondPoint, firstPoint);
            if (normal.IsZero()) throw new InvalidOperationException(Localize(StringTable.CachedString11(), StringTable.CachedString12()));

            string guiText, cameraPosition, cameraTail;
            // This storage is disposed before the regex runs. The constraint and preview streams
            // are read through a second, separate open.
            using (RootStorage storage = RootStorage.OpenRead(sourcePath))
                guiText = ReadPrefixedString(storage, StringTable.CachedString13());
            // Group 1 is the camera position and group 2 the tail. Both are reused later to
            // rebuild the view text for the copy.
            Match cameraMatch = Regex.Match(guiText, StringTable.CachedString14());
            if (!cameraMatch.Success) throw new InvalidOperationException(Localize(StringTable.CachedString15(), StringTable.CachedString16()));
            cameraPosition = cameraMatch.Groups[1].Value;
            cameraTail = cameraMatch.Groups[2].Value;

            byte[] constraintData = null, previewData = null;
            // Either stream may be missing. A missing stream and an empty one are treated the same
            // through hasConstraints and hasPreview.
            using (RootStorage storage = RootStorage.OpenRead(sourcePath))
            {
                if (storage.TryOpenStream(StringTable.CachedString17(), out CfbStream constraintStream))
                    using (constraintStream)
                        constraintData = ReadAll(constraintStream);
                if (storage.TryOpenStream(StringTable.CachedString18(), out CfbStream previewStream))
                    using (previewStream)
                        previewData = ReadAll(previewStream);
            }
            bool hasConstraints = null != constraintData && constraintData.Length > 0;
            bool hasPreview = null != previewData && previewData.Length > 0;
            // With no offset given, the shift is zero on all three axes.
            double[] shift = offset ?? new double[3];
            double[] firstCoordinates = { firstPoint.X, firstPoint.Y, firstPoint.Z };
            double[] normalCoordinates = { normal.X, normal.Y, normal.Z };
            double[] secondCoordinates = { secondPoint.X, secondPoint.Y, secondPoint.Z };

            SplitPath(sourcePath, out string sourceDrive, out string sourceDirectory, out string sourceName);
            Match repositoryMatch = Regex.Match(guiText, StringTable.CachedString19());
            // Passes only when the drive and directory in the view text match SplitPath's values
            // for the actual source location, ignoring case. Backslashes become slashes first,
            // because SplitPath returns slashes. A failed match also counts as a mismatch.
            bool repositoryMismatch = !repositoryMatch.Success || !string.Equals(repositoryMatch.Groups[1].Value, sourceDrive, StringComparison.OrdinalIgnoreCase) || !string.Equals(repositoryMatch.Groups[2].Value.Replace('\\', '/'), sourceDirectory, StringComparison.OrdinalIgnoreCase);
            // && binds tighter than ||, so each stream is tested on its own. The stream needs more
            // than 19 bytes; then the Int32 at byte offset 15 is read with BitConverter. A value
            // below 3300 in either stream marks the source as outdated.
            bool outdatedVersion = null != constraintData && constraintData.Length > 19 && 3300 > BitConverter.ToInt32(constraintData, 15) || null != previewData && previewData.Length > 19 && 3300 > BitConverter.ToInt32(previewData, 15);
            // When the first environment variable and this second one both hold the expected
            // value, the location check is cleared. The next block clears the version check the
            // same way, using a different second variable.
            if (StringTable.CachedString21() == Environment.GetEnvironmentVariable(StringTable.CachedString20())
                && StringTable.CachedString21() == Environment.GetEnvironmentVariable(StringTable.CachedString22()))
                repositoryMismatch = false;
            if (StringTable.CachedString21() == Environment.GetEnvironmentVariable(StringTable.CachedString20())
                && StringTable.CachedString21() == Environment.GetEnvironmentVariable(StringTable.CachedString23()))
                outdatedVersion = false;
            // Both failed checks raise the same message, so the caller cannot tell which one
            // failed.
            if (repositoryMismatch || outdatedVersion) throw new InvalidOperationException(Localize(StringTable.CachedString24(), StringTable.CachedString25()));

            // The default target sits beside the source, named source name + suffix + extension,
            // and GetUniquePath adds a counter if that name is taken. An explicit targetPath skips
            // this. File.Create below overwrites it, while the preview path's File.Copy throws if
            // it exists.
            if (null == targetPath) targetPath = GetUniquePath(Path.Combine(Path.GetDirectoryName(sourcePath), sourceName + suffix + StringTable.CachedString8()));
            targetPath = Path.GetFullPath(targetPath);

            // Preview-only sources try an in-place patch of a copy. If the transform throws
            // ThumbnailException, execution falls through to the template path with no constraint
            // data, so LastOutcome ends as Secondary.
            if (hasPreview && !hasConstraints)
            {
                byte[] transformedPreview = null;
                // The preview's leading double is treated as its scale, and the shift is divided
                // by it. For example, a scale of 25.4 and a shift of (254, 0, 0) pass (10, 0, 0).
                // A non-positive scale becomes 1 to keep the division defined.
                double previewScale = SceneParser.ReadLeadingDouble(previewData);
                if (previewScale <= 0) previewScale = 1;
                try { transformedPreview = SceneParser.TransformScene(previewData, firstCoordinates, normalCoordinates, secondCoordinates, new[] { shift[0] / previewScale, shift[1] / previewScale, shift[2] / previewScale }); }
                catch (ThumbnailException) { }
                if (null != transformedPreview)
                {
                    // Passes unitScale 0, so ComputeModelBounds returns bounds in the model's own
                    // factor without rescaling.
                    CreateCopyFromPreview(sourcePath, targetPath, cameraPosition, transformedPreview, ComputeModelBounds(sourcePath, firstPoint, normal, secondPoint, shift, 0));
                    LastOutcome = global::Analysis.Mode.Unset;
                    return targetPath;
                }
            }

            byte[] transformedConstraints = null;
            // 10 stays the divisor unless the constraint data's leading value is 10 or 25.4 within
            // 1e-9. Any other value leaves unitText null, and the constraint transform below is
            // skipped.
            double unitScale = 10;
            string unitText = null;
            if (hasConstraints)
            {
                double constraintScale = SceneParser.ReadLeadingDouble(constraintData);
                // Compares with a tolerance rather than ==, because the scale is parsed as a
                // double.
                if (Math.Abs(constraintScale - 10) < 1e-9) unitText = StringTable.CachedString26();
                else if (Math.Abs(constraintScale - 25.4) < 1e-9) unitText = StringTable.CachedString27();
                if (null != unitText) unitScale = constraintScale;
            }
            if (hasConstraints && null != unitText)
            {
                try
                {
                    transformedConstraints = SceneParser.TransformScene(constraintData, firstCoordinates, normalCoordinates, secondCoordinates, new[] { shift[0] / unitScale, shift[1] / unitScale, shift[2] / unitScale });
                }
                catch (ThumbnailException) { }
            }

            // Uses the source drive and directory. This text replaces placeholders in the
            // template's document and record streams. The view stream written at the end uses the
            // target location instead.
            string cameraSettings = $"{StringTable.CachedString28()}{cameraPosition}{StringTable.CachedString29()}{sourceDrive}{StringTable.CachedString30()}{sourceDirectory}{StringTable.CachedString31()}{cameraTail}";
            SplitPath(targetPath, out string targetDrive, out string targetDirectory, out string targetName);
            // File.Create truncates or creates the target, and the embedded template is copied
            // into it before any editing.
            using (Stream template = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.CachedString32()))
            using (FileStream target = File.Create(targetPath))
                template.CopyTo(target);
            // Any failure after this point deletes the target and rethrows the original exception.
            // A failing delete is swallowed so it cannot replace that exception.
            try
            {
                using (RootStorage storage = RootStorage.Open(targetPath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // The text is split 7 characters past the found fragment. Head is kept as
                    // read. Body gets one fragment replaced before editing, and at write time that
                    // first fragment is placed again between head and body.
                    string documentText = TextEncoding.GetString(ReadStream(storage, StringTable.CachedString33()));
                    int providerIndex = documentText.IndexOf(StringTable.CachedString34(), StringComparison.Ordinal);
                    string head = documentText.Substring(0, providerIndex + 7);
                    string body = documentText.Substring(providerIndex + 7).Replace(StringTable.CachedString35(), StringTable.CachedString36());
                    // ReplaceExactly throws unless the placeholder occurs exactly the given number
                    // of times: twice here, once in the following calls. A template that differs
                    // aborts the copy through the catch below.
                    body = ReplaceExactly(body, StringTable.CachedString37(), Escape(cameraSettings), 2);
                    body = ReplaceExactly(body, StringTable.CachedString38(), StringTable.CachedString39() + Escape(sourceDrive) + StringTable.CachedString40() + Escape(sourceDirectory) + StringTable.CachedString40() + cameraTail + StringTable.CachedString41(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString42(), StringTable.CachedString43() + Escape(sourceDrive + StringTable.CachedString44() + sourceDirectory) + StringTable.CachedString43(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString45(), Escape(sourceName) + StringTable.CachedString46(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString47(), StringTable.CachedString48() + Escape(targetName) + StringTable.CachedString41(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString49(), StringTable.CachedString50() + Escape(targetName) + StringTable.CachedString51(), 1);
                    // The three vectors are written through their own ToString, with no number
                    // formatting applied.
                    body = ReplaceExactly(body, StringTable.CachedString52(), StringTable.CachedString53() + firstPoint.ToString() + StringTable.CachedString54(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString55(), StringTable.CachedString56() + normal.ToString() + StringTable.CachedString54(), 1);
                    body = ReplaceExactly(body, StringTable.CachedString57(), StringTable.CachedString58() + secondPoint.ToString() + StringTable.CachedString54(), 1);
                    // Each shift component is divided by unitScale. For example, a shift of (100,
                    // 0, -25) with unitScale 10 passes 10, 0 and -2.5 to FormatNumber, and the 0
                    // takes FormatNumber's zero branch.
                    string position = StringTable.CachedString0() + FormatNumber(shift[0] / unitScale) + StringTable.CachedString1() + FormatNumber(shift[1] / unitScale) + StringTable.CachedString1() + FormatNumber(shift[2] / unitScale) + StringTable.CachedString2();
                    // Regex.Replace changes every match and has no count check, unlike the
                    // ReplaceExactly calls around it.
                    body = Regex.Replace(body, StringTable.CachedString59(), StringTable.CachedString60() + position + StringTable.CachedString54());
                    body = ReplaceExactly(body, StringTable.CachedString61(), StringTable.CachedString62(), 1);
                    // Runs only when unitText is the second recognized unit. With the first unit
                    // or no unit, the template's fragment is kept.
                    if (null != unitText && StringTable.CachedString26() != unitText) body = body.Replace(StringTable.CachedString63(), StringTable.CachedString64() + unitText + StringTable.CachedString51());
                    // Reopens the source to read its document text. If reading fails,
                    // ReadSourceDocument returns a fixed string instead of throwing, and
                    // MergeVariableEntries returns the body unchanged whenever it finds nothing to
                    // merge.
                    body = MergeVariableEntries(body, ReadSourceDocument(sourcePath));
                    // ComputeModelBounds returns null on any problem, and InsertMarkers then
                    // leaves the text as it is.
                    body = InsertMarkers(body, ComputeModelBounds(sourcePath, firstPoint, normal, secondPoint, shift, unitScale));
                    body = Regex.Replace(body, StringTable.CachedString65(), StringTable.CachedString66());
                    WriteStream(storage, StringTable.CachedString33(), TextEncoding.GetBytes(head + StringTable.CachedString35() + body));
                    // ReplaceRecord throws InvalidOperationException when its marker is missing.
                    // Here that aborts the copy, unlike the guarded call in CreateCopyFromPreview.
                    WriteStream(storage, StringTable.CachedString67(), ReplaceRecord(ReadStream(storage, StringTable.CachedString67()), StringTable.CachedString37(), cameraSettings));
                    byte[] previewRecords = ReplaceRecord(ReadStream(storage, StringTable.CachedString68()), StringTable.CachedString37(), cameraSettings);
                    previewRecords = ReplaceRecord(previewRecords, StringTable.CachedString69(), null, StringTable.CachedString70(), targetName);
                    WriteStream(storage, StringTable.CachedString68(), previewRecords);
                    // The constraint stream gets either the transformed data or is truncated to
                    // zero length. The stream opened on the next line is always emptied.
                    if (null != transformedConstraints) WriteStream(storage, StringTable.CachedString17(), transformedConstraints);
                    else using (CfbStream constraintStream = storage.OpenStream(StringTable.CachedString17())) constraintStream.SetLength(0);
                    using (CfbStream drivenStream = storage.OpenStream(StringTable.CachedString71())) drivenStream.SetLength(0);
                    // A new upper-case GUID is generated for each copy. The drive and directory
                    // here are the target's, so the copy's view text points at its own location.
                    string viewText = $"{StringTable.CachedString28()}{cameraPosition}{StringTable.CachedString29()}{targetDrive}{StringTable.CachedString30()}{targetDirectory}{StringTable.CachedString31()}{Guid.NewGuid().ToString().ToUpperInvariant()}{StringTable.CachedString72()}";
                    // Written with the same two-byte prefix that ReadPrefixedString expects when
                    // the source is read.
                    WriteStream(storage, StringTable.CachedString13(), WithLengthPrefix(TextEncoding.GetBytes(viewText)));
                    storage.Flush();
                }
            }
            catch
            {
                try { File.Delete(targetPath); }
                catch { }
                throw;
            }
            // Secondary means constraint data was missing, had an unrecognized scale or failed to
            // transform, so the constraint stream was emptied.
            LastOutcome = (null != transformedConstraints) ? global::Analysis.Mode.Unset : global::Analysis.Mode.Secondary;
            return targetPath;
        }
        /// <summary>
        /// Copies the source file and patches the copy in place. It stores the transformed preview,
        /// empties the same stream the template path empties, adds markers, renames name references
        /// and writes new view text. File.Copy without overwrite throws before the try when the
        /// target exists, so no delete happens in that case.
        /// </summary>
        static void CreateCopyFromPreview(string sourcePath, string targetPath, string cameraPosition, byte[] previewData, double[] bounds)
        {
            SplitPath(targetPath, out string targetDrive, out string targetDirectory, out string targetName);
            File.Copy(sourcePath, targetPath, false);
            try
            {
                using RootStorage storage = RootStorage.Open(targetPath, FileMode.Open, FileAccess.ReadWrite);
                WriteStream(storage, StringTable.CachedString18(), previewData);
                using (CfbStream drivenStream = storage.OpenStream(StringTable.CachedString71())) drivenStream.SetLength(0);
                string documentText = TextEncoding.GetString(ReadStream(storage, StringTable.CachedString33()));
                int providerIndex = documentText.IndexOf(StringTable.CachedString34(), StringComparison.Ordinal);
                // When the fragment is missing (or found at index 0), the document text is left
                // untouched, but the view text below is still rewritten.
                if (providerIndex > 0)
                {
                    string head = documentText.Substring(0, providerIndex + 7);
                    string body = documentText.Substring(providerIndex + 7).Replace(StringTable.CachedString35(), StringTable.CachedString36());
                    body = InsertMarkers(body, bounds);
                    // Group 1 holds the name as it appears in the text, already escaped. Both name
                    // forms below are rewritten to the escaped target name.
                    Match nameMatch = Regex.Match(body, StringTable.CachedString73());
                    if (!nameMatch.Success)
                    {
                        body = Regex.Replace(body, StringTable.CachedString65(), StringTable.CachedString66());
                        WriteStream(storage, StringTable.CachedString33(), TextEncoding.GetBytes(head + StringTable.CachedString35() + body));
                    }
                    else
                    {
                        string oldName = nameMatch.Groups[1].Value, newName = Escape(targetName);
                        body = body.Replace(StringTable.CachedString50() + oldName + StringTable.CachedString51(), StringTable.CachedString50() + newName + StringTable.CachedString51());
                        body = body.Replace(StringTable.CachedString74() + oldName + StringTable.CachedString41(), StringTable.CachedString74() + newName + StringTable.CachedString41());
                        body = Regex.Replace(body, StringTable.CachedString65(), StringTable.CachedString66());
                        WriteStream(storage, StringTable.CachedString33(), TextEncoding.GetBytes(head + StringTable.CachedString35() + body));
                        // The binary record is renamed only when the old name contains neither
                        // fragment. One of them is what Escape writes for an apostrophe, so such
                        // an escaped name would not match the raw record bytes. If ReplaceRecord
                        // cannot find the record, its exception is swallowed and the copy still
                        // succeeds.
                        if (!oldName.Contains(StringTable.CachedString75()) && !oldName.Contains(StringTable.CachedString76())) try { WriteStream(storage, StringTable.CachedString68(), ReplaceRecord(ReadStream(storage, StringTable.CachedString68()), StringTable.CachedString69(), null, oldName, targetName)); } catch (InvalidOperationException) { }
                    }
                }
                string viewText = $"{StringTable.CachedString28()}{cameraPosition}{StringTable.CachedString29()}{targetDrive}{StringTable.CachedString30()}{targetDirectory}{StringTable.CachedString31()}{Guid.NewGuid().ToString().ToUpperInvariant()}{StringTable.CachedString72()}";
                WriteStream(storage, StringTable.CachedString13(), WithLengthPrefix(TextEncoding.GetBytes(viewText)));
                storage.Flush();
            }
            catch
            {
                try { File.Delete(targetPath); }
                catch { }
                throw;
            }
        }
        /// <summary>
        /// Adds six entries numbered just above the highest existing id and links them into the
        /// document. It returns the text unchanged when bounds is null, an anchor or list is
        /// missing, or anything throws. For example, a highest id of 41 gives ids 42–47, plus 48–51
        /// in the second branch.
        /// </summary>
        static string InsertMarkers(string text, double[] bounds)
        {
            if (null == bounds) return text;
            try
            {
                int insertIndex = text.IndexOf(StringTable.CachedString77(), StringComparison.Ordinal);
                if (insertIndex < 0) return text;
                int highestId = 0;
                // int.Parse throws on a non-numeric group, which the outer catch turns into the
                // unchanged text.
                foreach (Match idMatch in Regex.Matches(text, StringTable.CachedString78())) highestId = Math.Max(highestId, int.Parse(idMatch.Groups[1].Value));
                int id1 = highestId + 1, id2 = highestId + 2, id3 = highestId + 3, id4 = highestId + 4, id5 = highestId + 5, id6 = highestId + 6;
                StringBuilder entries = new StringBuilder();
                entries.Append($"{StringTable.CachedString79()}{id1}{StringTable.CachedString80()}");
                entries.Append($"{StringTable.CachedString79()}{id2}{StringTable.CachedString81()}");
                entries.Append($"{StringTable.CachedString79()}{id3}{StringTable.CachedString82()}");
                entries.Append($"{StringTable.CachedString79()}{id4}{StringTable.CachedString83()}");
                // bounds[0] and bounds[1] go into entry id5, and bounds[2] and bounds[3] into id6.
                // Each is formatted through FormatNumber.
                entries.Append($"{StringTable.CachedString79()}{id5}{StringTable.CachedString84()}{FormatNumber(bounds[0])}{StringTable.CachedString1()}{FormatNumber(bounds[1])}{StringTable.CachedString85()}");
                entries.Append($"{StringTable.CachedString79()}{id6}{StringTable.CachedString84()}{FormatNumber(bounds[2])}{StringTable.CachedString1()}{FormatNumber(bounds[3])}{StringTable.CachedString85()}");
                // The first group lists id1, id2 and id4 before id3. The second group lists id5
                // and id6.
                string firstGroup = $"{StringTable.CachedString86()}{id1}{StringTable.CachedString87()}{id2}{StringTable.CachedString87()}{id4}{StringTable.CachedString88()}{id3}{StringTable.CachedString2()}";
                string secondGroup = $"{StringTable.CachedString89()}{id5}{StringTable.CachedString87()}{id6}{StringTable.CachedString2()}";
                Match groupMatch = Regex.Match(text, StringTable.CachedString90());
                if (groupMatch.Success)
                {
                    // With an existing group entry, its list entry gives two list ids, and each
                    // list's entry is replaced so it contains one of the new groups. No additional
                    // ids are used.
                    Match listMatch = Regex.Match(text, StringTable.CachedString79() + groupMatch.Groups[1].Value + StringTable.CachedString91());
                    if (!listMatch.Success) return text;
                    string firstListId = listMatch.Groups[1].Value, secondListId = listMatch.Groups[2].Value;
                    text = Regex.Replace(text, StringTable.CachedString79() + firstListId + StringTable.CachedString92(), StringTable.CachedString79() + firstListId + StringTable.CachedString93() + firstGroup + StringTable.CachedString94());
                    text = Regex.Replace(text, StringTable.CachedString79() + secondListId + StringTable.CachedString95(), StringTable.CachedString79() + secondListId + StringTable.CachedString93() + secondGroup + StringTable.CachedString94());
                }
                else
                {
                    // Without a group entry, ids id7–id10 chain the two groups into new entries.
                    // id10 is then appended to the owner's list, which must exist, or the text is
                    // returned unchanged.
                    Match ownerMatch = Regex.Match(text, StringTable.CachedString96());
                    if (!ownerMatch.Success) return text;
                    Match ownerList = Regex.Match(text, StringTable.CachedString97() + ownerMatch.Groups[1].Value + StringTable.CachedString98());
                    if (!ownerList.Success) return text;
                    int id7 = highestId + 7, id8 = highestId + 8, id9 = highestId + 9, id10 = highestId + 10;
                    entries.Append($"{StringTable.CachedString79()}{id7}{StringTable.CachedString93()}{firstGroup}{StringTable.CachedString99()}{id8}{StringTable.CachedString93()}{secondGroup}{StringTable.CachedString99()}{id9}{StringTable.CachedString100()}{id7}{StringTable.CachedString87()}{id8}{StringTable.CachedString101()}{id10}{StringTable.CachedString102()}{id9}{StringTable.CachedString85()}");
                    string listText = ownerList.Value;
                    // Drops the list's last 3 characters, appends the separator and id10, then
                    // closes the list again. string.Replace changes every identical occurrence of
                    // that list text.
                    text = text.Replace(listText, listText.Substring(0, listText.Length - 3) + StringTable.CachedString87() + id10.ToString() + StringTable.CachedString85());
                }
                // Searched again because the replacements above may have shifted the anchor's
                // offset.
                insertIndex = text.IndexOf(StringTable.CachedString77(), StringComparison.Ordinal);
                return text.Insert(insertIndex, entries.ToString());
            }
            catch { return text; }
        }
        /// <summary>
        /// Returns four values converted into the document's scale, or null when the model fails to
        /// load, its unit name is not recognized, or anything throws. The shift is divided by the
        /// unit factor before bounds are computed. When unitScale is positive, each bound is
        /// multiplied by factor / unitScale; for example, factor 25.4 and unitScale 10 multiply by
        /// 2.54.
        /// </summary>
        static double[] ComputeModelBounds(string path, IntVector3 firstPoint, IntVector3 normal, IntVector3 secondPoint, double[] shift, double unitScale)
        {
            try
            {
                ThumbnailModel model = ThumbnailModel.LoadFromFile(path);
                if (null == model) return null;
                string unit = model.UnitName.Trim().ToLowerInvariant();
                // The unit is matched by prefix on the trimmed, lower-case name, with one exact
                // comparison. A factor of 0 marks an unrecognized unit.
                double factor = unit.StartsWith(StringTable.CachedString103()) ? 1 : unit.StartsWith(StringTable.CachedString26()) ? 10 : unit.StartsWith(StringTable.CachedString104()) ? 25.4 : unit.StartsWith(StringTable.CachedString105()) || unit.StartsWith(StringTable.CachedString106()) ? 304.8 : unit == StringTable.CachedString107() || unit.StartsWith(StringTable.CachedString108()) ? 1000 : 0;
                if (0 == factor) return null;
                double[] scaledShift = { shift[0] / factor, shift[1] / factor, shift[2] / factor };
                double[] bounds = model.ComputeBounds(firstPoint, normal, secondPoint, scaledShift);
                if (0 < unitScale)
                    for (int index = 0; index < 4; index++)
                        bounds[index] *= factor / unitScale;
                return bounds;
            }
            catch { return null; }
        }
        /// <summary>
        /// Copies entries whose group 3 passes IsKnownUnit from the source document into the target
        /// text. It picks the first set whose candidate is not matched by the second pattern,
        /// updates members that already carry the same key, and adds new entries with fresh ids.
        /// The text is returned unchanged when nothing qualifies, a piece is missing or anything
        /// throws.
        /// </summary>
        static string MergeVariableEntries(string text, string sourceDocument)
        {
            try
            {
                Regex entryPattern = new Regex(StringTable.CachedString109());
                var found = new List<(string, string, string)>();
                foreach (Match entry in entryPattern.Matches(sourceDocument))
                    if (IsKnownUnit(entry.Groups[3].Value))
                        found.Add((entry.Groups[2].Value, entry.Groups[3].Value, entry.Groups[4].Value));
                if (0 == found.Count) return text;
                string setId = null;
                foreach (Match candidate in Regex.Matches(text, StringTable.CachedString110()))
                    if (!Regex.IsMatch(text, StringTable.CachedString111() + candidate.Groups[1].Value + StringTable.CachedString112()))
                    {
                        setId = candidate.Groups[2].Value;
                        break;
                    }
                if (null == setId) return text;
                Match setMatch = Regex.Match(text, StringTable.CachedString79() + setId + StringTable.CachedString113());
                if (!setMatch.Success) return text;
                var members = setMatch.Groups[1].Value.Split(',').Select(member => member.Trim()).ToList();
                var memberSet = new HashSet<string>(members);
                var existing = new Dictionary<string, string>();
                foreach (Match entry in entryPattern.Matches(text))
                    if (memberSet.Contains(StringTable.CachedString79() + entry.Groups[1].Value) && !existing.ContainsKey(entry.Groups[3].Value))
                        existing[entry.Groups[3].Value] = entry.Groups[1].Value;
                int highestId = 0;
                foreach (Match idMatch in Regex.Matches(text, StringTable.CachedString78()))
                    highestId = Math.Max(highestId, int.Parse(idMatch.Groups[1].Value));
                var additions = new StringBuilder();
                foreach (var (kind, key, value) in found)
                {
                    string recordText = kind + StringTable.CachedString114() + key + StringTable.CachedString41() + value + StringTable.CachedString2();
                    if (existing.TryGetValue(key, out string referenceId))
                        text = Regex.Replace(text, StringTable.CachedString79() + referenceId + StringTable.CachedString115(), match => StringTable.CachedString79() + referenceId + StringTable.CachedString93() + recordText + StringTable.CachedString94());
                    else
                    {
                        highestId++;
                        // Ids continue from the highest id in the whole text, so new ids cannot
                        // collide with existing ones.
                        additions.Append(StringTable.CachedString79() + highestId.ToString() + StringTable.CachedString93() + recordText + StringTable.CachedString94());
                        members.Add(StringTable.CachedString79() + highestId.ToString());
                    }
                }
                // Rebuilds the set's member list with the original members plus every added id,
                // joined by the separator.
                text = text.Replace(setMatch.Value, StringTable.CachedString79() + setId + StringTable.CachedString116() + string.Join(StringTable.CachedString1(), members) + StringTable.CachedString85());
                int insertIndex = text.IndexOf(StringTable.CachedString77(), StringComparison.Ordinal);
                return insertIndex < 0 ? text : text.Insert(insertIndex, additions.ToString());
            }
            catch { return text; }
        }
        /// <summary>
        /// Reads the source's document text with the same fragment normalization as the body edits.
        /// On any failure it returns a fixed string, so the caller never sees an exception from
        /// here.
        /// </summary>
        static string ReadSourceDocument(string path)
        {
            try
            {
                using RootStorage storage = RootStorage.OpenRead(path);
                using CfbStream stream = storage.OpenStream(StringTable.CachedString33());
                return TextEncoding.GetString(ReadAll(stream)).Replace(StringTable.CachedString35(), StringTable.CachedString36());
            }
            catch { return StringTable.CachedString36(); }
        }
        /// <summary>
        /// Copies from the stream's current position to its end into a new array.
        /// </summary>
        static byte[] ReadAll(Stream stream)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        static string FormatNumber(double value)
        {
            // Zero gets fixed text and skips both formats.
            if (0 == value) return StringTable.CachedString5();
            string text = value.ToString(StringTable.CachedString117(), CultureInfo.InvariantCulture);
            // When the first format's output contains the given fragment, the second format is
            // used instead. The result then always gets the final fragment appended if it lacks
            // it.
            if (text.Contains(StringTable.CachedString118())) text = value.ToString(StringTable.CachedString119(), CultureInfo.InvariantCulture);
            if (!text.Contains(StringTable.CachedString120())) return text + StringTable.CachedString120();
            return text;
        }
        /// <summary>
        /// Splits a rooted drive path into three parts. For "C:\Work\part.ext" it gives drive "C",
        /// directory "/Work/part" and name "part"; the directory value keeps the file name and
        /// drops only the extension. A path without a drive letter throws.
        /// </summary>
        static void SplitPath(string path, out string drive, out string directory, out string name)
        {
            // Under the same environment setting used by the checks above, a path starting with
            // the first prefix gets a second prefix added before the drive check.
            if (path.StartsWith(StringTable.CachedString121()) && StringTable.CachedString21() == Environment.GetEnvironmentVariable(StringTable.CachedString20())) path = StringTable.CachedString122() + path;
            if (path.Length < 3 || path[1] != ':') throw new InvalidOperationException(Localize(StringTable.CachedString123(), StringTable.CachedString124()));
            drive = path.Substring(0, 1).ToUpperInvariant();
            string relative = path.Substring(2, path.Length - 2 - Path.GetExtension(path).Length);
            directory = relative.Replace('\\', '/');
            name = Path.GetFileNameWithoutExtension(path);
        }
        /// <summary>
        /// Returns the path itself if it is free. Otherwise it tries counters from 2 upward, such
        /// as name + separator + "2" + extension, with no upper limit. Free means only that no file
        /// exists at the time of the check.
        /// </summary>
        static string GetUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            string directory = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
            for (int counter = 2; ; counter++)
            {
                string candidate = Path.Combine(directory, $"{name}{StringTable.CachedString125()}{counter}{extension}");
                if (!File.Exists(candidate)) return candidate;
            }
        }
        /// <summary>
        /// Counts non-overlapping ordinal occurrences; for example, "aaaa" contains "aa" twice, not
        /// three times. A count other than expectedCount throws before anything is replaced.
        /// </summary>
        static string ReplaceExactly(string text, string oldValue, string newValue, int expectedCount)
        {
            int count = 0, position = 0;
            while ((position = text.IndexOf(oldValue, position, StringComparison.Ordinal)) >= 0)
            {
                count++;
                position += oldValue.Length;
            }
            if (count != expectedCount) throw new InvalidOperationException($"{StringTable.CachedString126()}{count}{StringTable.CachedString127()}{expectedCount}{StringTable.CachedString128()}{oldValue}");
            return text.Replace(oldValue, newValue);
        }
        /// <summary>
        /// Apostrophe and backslash become fixed fragments, and characters 32–126 are kept as they
        /// are. Codes 0–31 and 127–255 become a prefix plus the code in one format, for example 233
        /// for 'é'. Anything above 255 gets a different prefix, format and suffix.
        /// </summary>
        static string Escape(string text)
        {
            StringBuilder result = new StringBuilder();
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                if (character == '\'') result.Append(StringTable.CachedString76());
                else if (character == '\\') result.Append(StringTable.CachedString129());
                else if (character >= 32 && character <= 126) result.Append(character);
                else if (character <= 0xff) result.Append(StringTable.CachedString130()).Append(((int)character).ToString(StringTable.CachedString131()));
                else result.Append(StringTable.CachedString132()).Append(((int)character).ToString(StringTable.CachedString133())).Append(StringTable.CachedString134());
            }
            return result.ToString();
        }
        /// <summary>
        /// Prepends the length as two big-endian bytes, keeping only its low 16 bits; for example,
        /// 300 bytes gives 0x01, 0x2C.
        /// </summary>
        static byte[] WithLengthPrefix(byte[] data)
        {
            byte[] result = new byte[data.Length + 2];
            result[0] = (byte)(data.Length >> 8);
            result[1] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, result, 2, data.Length);
            return result;
        }
        /// <summary>
        /// Replaces one length-prefixed record and returns a new array. Without oldValue, the
        /// marker must start the record's text; the text's marker is replaced and the prefix
        /// rewritten. With oldValue, that value is located after the marker and its one-byte length
        /// is checked. The splice keeps the bytes before and after the old record; for example, 50
        /// bytes with a 2 + 10 byte record replaced by 15 bytes of text give 55 bytes.
        /// </summary>
        static byte[] ReplaceRecord(byte[] data, string marker, string replacement, string oldValue = null, string newValue = null)
        {
            int start, length;
            string text;
            if (null == oldValue)
            {
                int markerIndex = IndexOf(data, TextEncoding.GetBytes(marker));
                // This also rejects -1, and a marker too close to the start to have a two-byte
                // prefix before it.
                if (markerIndex < 2) throw new InvalidOperationException(StringTable.CachedString135());
                start = markerIndex - 2;
                length = (data[start] << 8) | data[start + 1];
                text = TextEncoding.GetString(data, markerIndex, length).Replace(marker, replacement);
            }
            else
            {
                byte[] oldBytes = TextEncoding.GetBytes(oldValue);
                int markerIndex = IndexOf(data, TextEncoding.GetBytes(marker));
                int valueIndex = markerIndex < 0 ? -1 : IndexOf(data, oldBytes, markerIndex);
                // Checks only the byte directly before the value against its length, so the
                // record's text is expected to be exactly oldValue.
                if (valueIndex < 2 || data[valueIndex - 1] != oldBytes.Length) throw new InvalidOperationException(StringTable.CachedString136());
                start = valueIndex - 2;
                length = oldBytes.Length;
                text = newValue;
            }
            byte[] record = WithLengthPrefix(TextEncoding.GetBytes(text));
            byte[] result = new byte[data.Length - (length + 2) + record.Length];
            Buffer.BlockCopy(data, 0, result, 0, start);
            Buffer.BlockCopy(record, 0, result, start, record.Length);
            Buffer.BlockCopy(data, start + 2 + length, result, start + record.Length, data.Length - start - 2 - length);
            return result;
        }
        /// <summary>
        /// Plain forward byte search starting at startIndex. It returns -1 when the pattern is
        /// absent or longer than the remaining data.
        /// </summary>
        static int IndexOf(byte[] data, byte[] pattern, int startIndex = 0)
        {
            for (int index = startIndex; index <= data.Length - pattern.Length; index++)
            {
                int matched = 0;
                for (; matched < pattern.Length && data[index + matched] == pattern[matched]; matched++);
                if (matched == pattern.Length) return index;
            }
            return -1;
        }
        static string ReadPrefixedString(RootStorage storage, string streamName)
        {
            byte[] data = ReadStream(storage, streamName);
            // The length is read big-endian from the first two bytes and clamped to the bytes
            // actually present. Data shorter than 2 bytes throws.
            int length = (data[0] << 8) | data[1];
            return TextEncoding.GetString(data, 2, Math.Min(length, data.Length - 2));
        }
        internal static byte[] ReadStream(RootStorage storage, string streamName)
        {
            using CfbStream stream = storage.OpenStream(streamName);
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        /// <summary>
        /// Truncates before writing, so shorter content leaves none of the old bytes behind.
        /// </summary>
        static void WriteStream(RootStorage storage, string streamName, byte[] data)
        {
            using CfbStream stream = storage.OpenStream(streamName);
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
        }
        /// <summary>
        /// True for an exact match on one of eight fixed values, or for an ordinal prefix match on
        /// one more.
        /// </summary>
        internal static bool IsKnownUnit(string value) => value == StringTable.CachedString137() || value == StringTable.CachedString138() || value == StringTable.CachedString139() || value == StringTable.CachedString140() || value == StringTable.CachedString141() || value == StringTable.CachedString142() || value == StringTable.CachedString143() || value == StringTable.CachedString144() || value.StartsWith(StringTable.CachedString145(), StringComparison.Ordinal);
    }
}
