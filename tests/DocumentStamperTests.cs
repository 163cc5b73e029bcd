/*
 * Tests DocumentStamper.CreateStampedCopy end to end by building a source document with
 * Documents.Source, stamping a copy from a view and up direction and an optional offset, then
 * reading the copy's entries and text records. DocumentStamper.Mode and LastOutcome are static,
 * and the stamper reads process-wide environment variables, so the constructor and Dispose reset
 * all of them around every test. Refusals are checked in both Mode values, and failure paths must
 * leave no stray files in the folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using App.Strings;
using Xunit;
namespace Analysis.Tests
{
    public class DocumentStamperTests : IDisposable
    {
        // View (0,1,0) and up (0,0,1) give the normal (-1,0,0): (x,y,z) -> (-y,x,z), then moved.
        static readonly IntVector3 First = new(0, 1, 0), Second = new(0, 0, 1);
        // The payload of the scene's one type-19 vector (1,2,3): header, start marker and scale lie before it.
        const int VectorOffset = 48;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test calls Documents.Folder for
        /// itself.
        /// </summary>
        readonly string folder = Documents.Folder();

        public DocumentStamperTests()
        {
            // The variable named by CachedString20 must be set for stamping to go ahead; the
            // refusal test clears it and expects the CachedString123 message.
            Environment.SetEnvironmentVariable(StringTable.CachedString20(), StringTable.CachedString21());
            // Mode 0 gives the default message text and Mode 1 the alternate one, as AssertRefused
            // shows.
            DocumentStamper.Mode = 0;
        }

        public void Dispose()
        {
            // This also clears the two waiver variables set in the moved-or-outdated test, because
            // environment variables are process-wide and would otherwise waive checks in later
            // tests.
            foreach (string variable in new[] { StringTable.CachedString20(), StringTable.CachedString22(), StringTable.CachedString23() }) Environment.SetEnvironmentVariable(variable, null);
            DocumentStamper.Mode = 0;
        }

        /// <summary>
        /// Most record assertions run against the copy's entry named by CachedString33, read as
        /// text.
        /// </summary>
        static string Text(string path) => Documents.Text(path, StringTable.CachedString33());

        /// <summary>
        /// Each scale goes with its unit, and the offset is that scale times (1,0,-2): with 10 cm
        /// it is (10,0,-20) and with 25.4 inch it is (25.4,0,-50.8), and both must give
        /// POSITION((1.,0.,-2.)).
        /// </summary>
        [Theory]
        [InlineData(10, "cm")]
        [InlineData(25.4, "inch")]
        public void TemplatePathFillsTheTemplateAndTurnsTheConstraints(double scale, string unit)
        {
            string source = Documents.Source(folder, constraints: new Scene(scale).Vector(19, 1, 2, 3).End(), unit: unit);
            // Starting at Secondary shows that a successful template stamp sets LastOutcome back
            // to Unset.
            DocumentStamper.LastOutcome = Mode.Secondary;
            // The offset is (1,0,-2) in document units.
            string copy = DocumentStamper.CreateStampedCopy(source, First, Second, new[] { scale, 0, -2 * scale });

            // Without a given target, the copy goes next to the source and its name is the
            // source's name with _ausgerichtet added.
            Assert.Equal(Path.Combine(folder, "Part_ausgerichtet.mdoc"), copy);
            Assert.Equal(Mode.Unset, DocumentStamper.LastOutcome);
            string text = Text(copy), camera = Documents.ViewText(folder);
            // No $ may remain in the text, so every template field was filled.
            Assert.DoesNotContain("$", text);
            Assert.Equal(2, Regex.Matches(text, Regex.Escape(camera)).Count);
            foreach (string record in new[] { "NAME('Part_ausgerichtet')", "FILE('Part_ausgerichtet',#3)", "ORIGINAL('Part')", $"SOURCE('C','{folder}/Part','SRC',1)", $"PATH('C:{folder}/Part')",
                "AXIS('first',(0,1,0))", "AXIS('normal',(-1,0,0))", "AXIS('second',(0,0,1))", "POSITION((1.,0.,-2.))", "STATE('aligned')", $"UNIT('{unit}')", "CHECKSUM('')",
                // The known keys are merged into the set: length overwritten, width added; other is not known.
                "#22=SET((#23,#24));", "#23=REAL('length',12.5);", "#24=REAL('width',3.);",
                // The model (0,0,0), (2,1,0) lands at (1,0), (0,2): the markers bound it.
                "#19=GROUP((#25,#26,#28),#27);", "#20=BOUNDS(#29,#30);", "#25=MARKER(1);#26=MARKER(2);#27=MARKER(3);#28=MARKER(4);#29=POINT((0.,0.));#30=POINT((1.,2.));@END" })
                Assert.Contains(record, text);
            Assert.DoesNotContain("other", text);
            // (1,2,3) maps by (x,y,z) -> (-y,x,z) to (-2,1,3), and the offset (1,0,-2) then moves
            // it to (-1,1,1).
            Assert.Equal(new double[] { -1, 1, 1 }, Scene.At(Documents.Read(copy, StringTable.CachedString17()), VectorOffset));
            Assert.Empty(Documents.Read(copy, StringTable.CachedString71()));
            Assert.Equal(Documents.Prefixed(camera), Documents.Read(copy, StringTable.CachedString67()));
            Assert.EndsWith(StringTable.CachedString69() + Documents.Latin1.GetString(Documents.Prefixed("Part_ausgerichtet")), Documents.Text(copy, StringTable.CachedString68()));
            // The entry must hold two leading characters, the view text for the copy's path with
            // SRC removed, a 36-character run of upper-case hex digits and dashes (the length of a
            // hyphenated GUID), and CachedString72 at the end.
            Assert.Matches($"^..{Regex.Escape(Documents.ViewText(folder, folder + "/Part_ausgerichtet").Replace("SRC", ""))}[0-9A-F-]{{36}}{Regex.Escape(StringTable.CachedString72())}$", Documents.Text(copy, StringTable.CachedString13()));
            // Part_ausgerichtet.mdoc exists by now, so a second stamp of the same source gets the
            // _2 suffix.
            Assert.Equal(Path.Combine(folder, "Part_ausgerichtet_2.mdoc"), DocumentStamper.CreateStampedCopy(source, First, Second));
        }

        [Fact]
        public void ConstraintsOfAnotherScaleOrRefusedAreEmptied()
        {
            // Scale 12 is used here, which differs from the 10 and 25.4 of the template test.
            string source = Documents.Source(folder, constraints: new Scene(12).Vector(19, 1, 2, 3).End());
            string target = Path.Combine(folder, "Given.mdoc");
            // A given target path is used as it is, and the NAME record comes from its file name.
            Assert.Equal(target, DocumentStamper.CreateStampedCopy(source, First, Second, null, target));
            Assert.Equal(Mode.Secondary, DocumentStamper.LastOutcome);
            Assert.Empty(Documents.Read(target, StringTable.CachedString17()));
            Assert.Contains("NAME('Given')", Text(target));

            // This rewrites the source with a spiral entity, which SceneParser refuses, so the
            // constraints entry is emptied again.
            Documents.Source(folder, constraints: new Scene(10).Tag(15).Name("spiral", 1).Tag(16).End());
            // Resetting to Unset makes sure the Secondary checked below comes from this call.
            DocumentStamper.LastOutcome = Mode.Unset;
            Assert.Empty(Documents.Read(DocumentStamper.CreateStampedCopy(source, First, Second, null, target), StringTable.CachedString17()));
            Assert.Equal(Mode.Secondary, DocumentStamper.LastOutcome);
        }

        [Fact]
        public void PreviewPathPatchesACopyOfTheSource()
        {
            string source = Documents.Source(folder, preview: new Scene(25.4).Vector(19, 1, 2, 3).End());
            DocumentStamper.LastOutcome = Mode.Secondary;
            // (25.4,0,0) mm is (1,0,0) in the preview's units and in the model's inches.
            string copy = DocumentStamper.CreateStampedCopy(source, First, Second, new[] { 25.4, 0, 0 });

            Assert.Equal(Mode.Unset, DocumentStamper.LastOutcome);
            Assert.Equal(new double[] { -1, 1, 3 }, Scene.At(Documents.Read(copy, StringTable.CachedString18()), VectorOffset));
            Assert.Empty(Documents.Read(copy, StringTable.CachedString71()));
            string text = Text(copy);
            // Without a marker holder the markers get their own, listed by the root's children.
            foreach (string record in new[] { "#3=NAME('Part_ausgerichtet');", "#4=FILE('Part_ausgerichtet',#3);", "REAL('other',1.)", "CHECKSUM('')", "#2=CHILDREN((#3,#4,#21));",
                "#12=MARKER(1);#13=MARKER(2);#14=MARKER(3);#15=MARKER(4);#16=POINT((0.,0.));#17=POINT((1.,2.));#18=GROUP((#12,#13,#15),#14);#19=BOUNDS(#16,#17);#20=LISTS(#18,#19);#21=MARKERS((#20));@END" })
                Assert.Contains(record, text);
            Assert.EndsWith(StringTable.CachedString69() + Documents.Latin1.GetString(Documents.Prefixed("Part_ausgerichtet")), Documents.Text(copy, StringTable.CachedString68()));
            Assert.Contains(folder + "/Part_ausgerichtet" + StringTable.CachedString31(), Documents.Text(copy, StringTable.CachedString13()));
        }

        /// <summary>
        /// The call must fail twice, first with Mode 0 and then with Mode 1, and Mode is restored
        /// afterwards; if an assert fails in between, Dispose still resets it.
        /// </summary>
        static void AssertRefused<TException>(Func<string> call, string defaultText, string alternateText) where TException : Exception
        {
            Assert.Equal(defaultText, Assert.Throws<TException>(() => call()).Message);
            DocumentStamper.Mode = 1;
            Assert.Equal(alternateText, Assert.Throws<TException>(() => call()).Message);
            DocumentStamper.Mode = 0;
        }

        [Fact]
        public void RefusalsGiveTheirMessageInBothLanguages()
        {
            string source = Documents.Source(folder, constraints: new Scene(10).End());
            AssertRefused<FileNotFoundException>(() => DocumentStamper.CreateStampedCopy(Path.Combine(folder, "Missing.mdoc"), First, Second), StringTable.CachedString6(), StringTable.CachedString7());
            // The copy's content is unchanged, so only the .txt extension causes this refusal.
            string other = Path.ChangeExtension(source, ".txt");
            File.Copy(source, other);
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(other, First, Second), StringTable.CachedString9(), StringTable.CachedString10());
            // Up (0,2,0) is parallel to view (0,1,0), and a zero up vector on the next line gets
            // the same message.
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(source, First, new(0, 2, 0)), StringTable.CachedString11(), StringTable.CachedString12());
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(source, First, new(0, 0, 0)), StringTable.CachedString11(), StringTable.CachedString12());
            Environment.SetEnvironmentVariable(StringTable.CachedString20(), null);
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(source, First, Second), StringTable.CachedString123(), StringTable.CachedString124());
            Environment.SetEnvironmentVariable(StringTable.CachedString20(), StringTable.CachedString21());
            // This rewrites the source with its view text set to VIEW, and that source is refused
            // with the CachedString15 message.
            Documents.Source(folder, constraints: new Scene(10).End(), viewText: "VIEW");
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(source, First, Second), StringTable.CachedString15(), StringTable.CachedString16());
            // Only the source matches *.mdoc, so no refusal left a copy behind; the .txt file does
            // not match the pattern.
            Assert.Single(Directory.GetFiles(folder, "*.mdoc"));
        }

        [Fact]
        public void MovedOrOutdatedDocumentsAreRefusedUnlessTheirOwnCheckIsWaived()
        {
            // The view text names /elsewhere/Part instead of this folder, so the document looks
            // moved.
            string moved = Documents.Source(folder, constraints: new Scene(10).End(), viewText: Documents.ViewText(folder, "/elsewhere/Part"));
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(moved, First, Second), StringTable.CachedString24(), StringTable.CachedString25());
            // Setting the variable named by CachedString22 waives only the location check.
            Environment.SetEnvironmentVariable(StringTable.CachedString22(), StringTable.CachedString21());
            Assert.True(File.Exists(DocumentStamper.CreateStampedCopy(moved, First, Second)));

            // The location waiver leaves the version check in force.
            string outdated = Documents.Source(folder, constraints: new Scene(10, version: 3299).End());
            AssertRefused<InvalidOperationException>(() => DocumentStamper.CreateStampedCopy(outdated, First, Second), StringTable.CachedString24(), StringTable.CachedString25());
            // The variable named by CachedString23 waives the version check, so both waivers are
            // now set.
            Environment.SetEnvironmentVariable(StringTable.CachedString23(), StringTable.CachedString21());
            Assert.True(File.Exists(DocumentStamper.CreateStampedCopy(outdated, First, Second)));
        }

        [Fact]
        public void FailureAfterTheCopyWasMadeDeletesIt()
        {
            // A preview source built with driven set to false makes the stamp fail after the copy
            // has been written.
            string source = Documents.Source(folder, preview: new Scene(10).End(), driven: false);
            Assert.ThrowsAny<Exception>(() => DocumentStamper.CreateStampedCopy(source, First, Second));
            // GetFiles with no pattern lists every file, so neither the copy nor any other file
            // may be left beside the source.
            Assert.Equal(new[] { source }, Directory.GetFiles(folder));
        }
    }
}
