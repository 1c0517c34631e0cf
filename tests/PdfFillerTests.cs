/*
 * Covers the static PdfFiller helpers on the PDF from PdfTests.MakePdf: filling, locking and
 * flattening form fields, attachments, adding signature, form and annotation fields, reading page
 * sizes and positions, and removing fields. Each helper reads one stream and writes another. Run
 * feeds the input bytes to such an action and returns what it wrote, so the output of one call can
 * be chained into the next.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using DorlaRex.Pdf;
using iTextSharp.text.pdf;
using Xunit;

namespace Security.Tests
{
    public class PdfFillerTests
    {
        private static MemoryStream In(byte[] pdf)
        {
            return new MemoryStream(pdf);
        }

        private static byte[] Run(System.Action<Stream, Stream> action, byte[] pdf)
        {
            MemoryStream output = new MemoryStream();
            action(In(pdf), output);
            return output.ToArray();
        }

        private static int Flags(PdfReader reader, string field)
        {
            // Reads the Ff flags from the field's first merged widget. A missing entry means no
            // flags are set, so it counts as 0.
            PdfNumber flags = reader.AcroFields.GetFieldItem(field).GetMerged(0).GetAsNumber(PdfName.Ff);
            return flags == null ? 0 : flags.IntValue;
        }

        [Fact]
        public void FillPdf_SetsValuesLocksAndFlattens()
        {
            // With flatten false, the field given a real value takes that value. The field given
            // FLATTEN_FIELD_SET_READONLY keeps its old value. The asserts expect both fields to
            // end up read-only.
            Hashtable values = new Hashtable { { "name", "Alice" }, { "city", PdfFiller.FLATTEN_FIELD_SET_READONLY } };
            PdfReader filled = new PdfReader(Run((i, o) => PdfFiller.fillPdf(i, o, values, false, false), PdfTests.MakePdf()));
            Assert.Equal("Alice", filled.AcroFields.GetField("name"));
            Assert.Equal(PdfFormField.FF_READ_ONLY, Flags(filled, "name") & PdfFormField.FF_READ_ONLY);
            Assert.Equal("old city", filled.AcroFields.GetField("city"));
            Assert.Equal(PdfFormField.FF_READ_ONLY, Flags(filled, "city") & PdfFormField.FF_READ_ONLY);

            Hashtable onlyLocked = new Hashtable { { "city", PdfFiller.FLATTEN_FIELD_SET_READONLY } };
            // Flatten is true here, yet both fields remain. The table has no entry for name, and
            // city is only locked, not flattened.
            byte[] locked = Run((i, o) => PdfFiller.fillPdf(i, o, onlyLocked, true, false), PdfTests.MakePdf());
            Assert.Equal(new[] { "city", "name" }, PdfFiller.enumerateFormFields(In(locked)).Cast<string>().OrderBy(f => f));

            Hashtable flatten = new Hashtable { { "name", "Bob" }, { "city", PdfFiller.FLATTEN_FIELD_ORIG_VALUE } };
            // FLATTEN_FIELD_ORIG_VALUE with a font file flattens every field, so none remain. The
            // font must appear by name in the output bytes, which needs the file at that path.
            byte[] flat = Run((i, o) => PdfFiller.fillPdf(i, o, flatten, true, false, "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", null), PdfTests.MakePdf());
            Assert.Empty(PdfFiller.enumerateFormFields(In(flat)));
            Assert.Contains("DejaVuSans", Encoding.ASCII.GetString(flat));
        }

        [Fact]
        public void AttachFile_ThenGetAttachments_GivesTheFileBack()
        {
            byte[] data = Encoding.UTF8.GetBytes("attached data");
            byte[] pdf = Run((i, o) => PdfFiller.attachFile(i, o, data, "note.txt", "a note"), PdfTests.MakePdf());
            // The second attachment goes onto the output of the first and has a non-ASCII name
            // with a space. Both must come back, keyed by their names.
            pdf = Run((i, o) => PdfFiller.attachFile(i, o, data, "Şubat raporu.txt", "a report"), pdf);
            Hashtable attachments = PdfFiller.getAttachments(In(pdf));
            Assert.Equal(data, (byte[])attachments["note.txt"]);
            Assert.Equal(data, (byte[])attachments["Şubat raporu.txt"]);
        }

        [Fact]
        public void EnumerateFields_AddFields_PositionsAndSizes()
        {
            byte[] pdf = PdfTests.MakePdf();
            Assert.Equal(new[] { "city", "name" }, PdfFiller.enumerateFormFields(In(pdf)).Cast<string>().OrderBy(s => s));
            Assert.Equal(new ArrayList { "Signature1" }, PdfFiller.enumerateSignatureFields(In(pdf)));

            // After the name come page 1, then x, y, width and height. getFieldPosition later
            // returns the same five numbers.
            pdf = Run((i, o) => PdfFiller.addSignField(i, o, "Visible", 1, 300, 600, 120, 40, true), pdf);
            // The extra true argument makes the field hidden. The test checks this as the whole
            // value of the widget's F entry.
            pdf = Run((i, o) => PdfFiller.addSignField(i, o, "Hidden", 1, 0, 0, 0, 0, false, true), pdf);
            pdf = Run((i, o) => PdfFiller.addFormField(i, o, "added", 1, 300, 500, 100, 20), pdf);
            Assert.Equal(new[] { "Hidden", "Signature1", "Visible" }, PdfFiller.enumerateSignatureFields(In(pdf)).Cast<string>().OrderBy(s => s));
            Assert.Contains("added", PdfFiller.enumerateFormFields(In(pdf)).Cast<string>());
            PdfReader reader = new PdfReader(pdf);
            Assert.Equal(PdfAnnotation.FLAGS_HIDDEN, reader.AcroFields.GetFieldItem("Hidden").GetMerged(0).GetAsNumber(PdfName.F).IntValue);

            // A4 in points is 595 by 842.
            Assert.Equal(new[] { 595f, 842f }, PdfFiller.getPageSize(In(pdf), 1));
            float[] position = (float[])PdfFiller.getFieldPosition(In(pdf), new ArrayList { "Visible" })["Visible"];
            Assert.Equal(new[] { 1f, 300f, 600f, 120f, 40f }, position);
        }

        [Fact]
        public void AddAnnotation_AddsATextAnnotationToThePage()
        {
            byte[] pdf = Run((i, o) => PdfFiller.addAnnotation(i, o, "Reviewer", "Looks fine", 1, 100, 100, 50, 50), PdfTests.MakePdf());
            PdfArray annotations = new PdfReader(pdf).GetPageN(1).GetAsArray(PdfName.Annots);
            // Page 1 also carries widget annotations for the fields, so the single annotation with
            // the Text subtype is picked. Its T entry holds the author and Contents the text.
            PdfDictionary text = Enumerable.Range(0, annotations.Size).Select(annotations.GetAsDict)
                .Single(a => PdfName.Text.Equals(a.GetAsName(PdfName.Subtype)));
            Assert.Equal("Reviewer", text.GetAsString(PdfName.T).ToUnicodeString());
            Assert.Equal("Looks fine", text.GetAsString(PdfName.Contents).ToUnicodeString());
        }

        [Fact]
        public void RemoveField_TrueAndGoneForAField_FalseForAnUnknownOne()
        {
            MemoryStream output = new MemoryStream();
            Assert.True(PdfFiller.removeField(In(PdfTests.MakePdf()), output, "name"));
            Assert.DoesNotContain("name", PdfFiller.enumerateFormFields(In(output.ToArray())).Cast<string>());
            // An unknown field name returns false instead of throwing.
            Assert.False(PdfFiller.removeField(In(PdfTests.MakePdf()), new MemoryStream(), "nothing"));
        }
    }
}
