/*
 * Static iTextSharp helpers that read a PDF from one stream and, for changes, write a new PDF to
 * another: filling and locking form fields, adding signature fields, text fields and note
 * annotations, embedding and listing file attachments, removing fields, and reporting page size,
 * field names and field positions. Each call opens its own PdfReader over the input, and the
 * writers wrap it in a PdfStamper whose Close produces the output, so no state is kept between
 * calls. getFieldPosition returns x, y, width and height in the same form that addSignField,
 * addFormField and addAnnotation take, so a field's place can be read and reused.
 */
using System;
using System.util;
using System.Collections.Generic;
using System.Collections;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.IO;

namespace DorlaRex.Pdf
{
    public class PdfFiller
    {
        /**
         * Fills form fields in a pdf.
         * 
         * @param inPDF input pdf stream
         * @param outPDF output pdf stream
         * @param fieldsToFill Hashtable that contains field names as keys, values to set as values
         * @param flatten is flattening active
         * @param append append to existing document or rewrite
         */
        public static void fillPdf(Stream inputPdf, Stream outputPdf, Hashtable fieldsToFill, bool flatten, bool append)
        {
            // Passes no font, so fields keep their own fonts and no encoding is used.
            fillPdf(inputPdf, outputPdf, fieldsToFill, flatten, append, null, null);
        }

        /// <summary>
        /// Sentinel values in fieldsToFill: FLATTEN_FIELD_ORIG_VALUE keeps a field's current value
        /// while still flattening or locking it, and FLATTEN_FIELD_SET_READONLY only marks the
        /// field read-only, even when flatten is true.
        /// </summary>
        public const String FLATTEN_FIELD_ORIG_VALUE = "___skip";

        public const String FLATTEN_FIELD_SET_READONLY = "___readonly";


        public static void fillPdf(Stream inputPdf, Stream outputPdf, Hashtable fieldsToFill, bool flatten, bool append, String fontFilePath, String fontEncoding)
        {
            try
            {
                PdfReader reader = new PdfReader(inputPdf);

                // With a null table no stamper is created, so nothing at all is written to
                // outputPdf.
                if (fieldsToFill != null)
                {
                    // '\0' keeps the input's PDF version. With append true, the changes are
                    // written as an incremental update after the original bytes, which leaves
                    // existing signatures intact; with false, the whole file is rewritten.
                    PdfStamper stamper = new PdfStamper(reader, outputPdf, '\0', append);

                    AcroFields form = stamper.AcroFields;

                    BaseFont bf = null;
                    if (fontFilePath != null)
                    {
                        // Cp1254 is used when no encoding is given, and the true argument embeds
                        // the font in the output.
                        bf = BaseFont.CreateFont(fontFilePath,
                                fontEncoding == null ? "Cp1254" : fontEncoding, true);
                    }
                    INullValueDictionary<string, AcroFields.Item> h = form.Fields;
                    // Walks the form's fields, not the table, so keys that name no field are
                    // ignored and fields missing from the table are left as they are. A non-string
                    // value fails the cast with InvalidCastException, which is not wrapped.
                    foreach (String s in h.Keys)
                    {
                        String val = (String)fieldsToFill[s];
                        if (val != null)
                        {
                            if (val.Equals(FLATTEN_FIELD_SET_READONLY))
                            {
                                form.SetFieldProperty(s, "setfflags", PdfFormField.FF_READ_ONLY, null);
                                continue;
                            }
                            else if (!val.Equals(FLATTEN_FIELD_ORIG_VALUE))
                            {
                                // The font is set before the value so that the new appearance is
                                // drawn with it.
                                if (bf != null)
                                {
                                    form.SetFieldProperty(s, "textfont", bf, null);
                                }
                                form.SetField(s, val);
                            }
                            if (flatten)
                            {
                                // Only the fields passed to PartialFormFlattening are flattened;
                                // the others stay live. Flattening is turned on with the first
                                // of them, since with none the stamper would flatten every field.
                                stamper.FormFlattening = true;
                                stamper.PartialFormFlattening(s);
                            }
                            else
                            {
                                // Without flattening, the filled field stays a live field but
                                // becomes read-only, so its value cannot be edited.
                                form.SetFieldProperty(s, "setfflags", PdfFormField.FF_READ_ONLY, null);
                            }
                        }
                    }
                    reader.Close();
                    // Closing the stamper is what writes the finished output to outputPdf.
                    stamper.Close();
                }
            }
            catch (DocumentException e)
            {
                // Only DocumentException and IOException are wrapped here; other exceptions reach
                // the caller unchanged.
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_WRITE_TO_OUT, "Error writing pdf", e);
            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "I/O Error", e);
            }
        }

        public static void attachFile(Stream inputPdf, Stream outputPdf, byte[] fileBytes, String fileName, String fileDescription)
        {
            try
            {
                PdfReader reader = new PdfReader(inputPdf);
                // There is no append argument, so the whole document is rewritten rather than
                // updated incrementally.
                PdfStamper stamper = new PdfStamper(reader, outputPdf, '\0');
                // Third argument is the name shown for the attachment; the description becomes
                // the annotation text. Empty path, bytes come from fileBytes. The name is also kept
                // in Unicode (/UF), since /F holds only PDFDocEncoding characters.
                PdfFileSpecification fileSpecification = PdfFileSpecification.FileEmbedded(stamper.Writer, "", fileName, fileBytes);
                fileSpecification.SetUnicodeFileName(fileName, true);
                // Adds the file to the document-level embedded files name tree, which
                // getAttachments reads back.
                stamper.AddFileAttachment(fileDescription, fileSpecification);
                stamper.Close();
            }
            catch (DocumentException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_WRITE_TO_OUT, "Error writing pdf", e);
            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "I/O Error", e);
            }
        }

        /** Get all attachments of pdf. Returns list when key=fileName, value=fileBytes */
        public static Hashtable getAttachments(Stream inputPdf)
        {
            // Reads only the catalog's /Names /EmbeddedFiles name tree, so files attached only
            // through file-attachment annotations are not returned; with no such tree the table is
            // empty.
            Hashtable list = new Hashtable();
            try
            {
                PdfReader reader = new PdfReader(inputPdf);
                PdfDictionary dict = reader.Catalog;

                PdfDictionary names = (PdfDictionary)PdfReader.GetPdfObject(dict.Get(PdfName.Names));
                if (names != null)
                {
                    PdfDictionary embedded = (PdfDictionary)PdfReader.GetPdfObject(names.Get(new PdfName("EmbeddedFiles")));
                    if (embedded != null)
                    {
                        INullValueDictionary<string, PdfObject> files = PdfNameTree.ReadTree(embedded);
                        foreach (string key in files.Keys)
                        {
                            PdfDictionary fileDict = (PdfDictionary)PdfReader.GetPdfObject(files[key]);
                            // Keyed by the Unicode /UF name, or the /F name when there is none, so
                            // two attachments with the same name make Add throw, which the catch
                            // turns into a partial result.
                            PdfString fileName = (PdfString)PdfReader.GetPdfObject(fileDict.Get(PdfName.Uf) ?? fileDict.Get(PdfName.F));

                            // The value is null when getAttachmentBytes finds no embedded stream
                            // for the entry.
                            list.Add(fileName.ToUnicodeString(), getAttachmentBytes(reader, fileDict));
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // Every exception is swallowed after its stack trace is printed, so the caller
                // gets whatever entries were added before the failure, possibly none.
                Console.Write(e.StackTrace);
            }
            return list;
        }

        /// <summary>
        /// Names of all non-signature fields, the complement of enumerateSignatureFields.
        /// </summary>
        public static ArrayList enumerateFormFields(Stream inputPdf)
        {
            ArrayList f = new ArrayList();
            try
            {
                PdfReader reader = new PdfReader(inputPdf);

                AcroFields form = reader.AcroFields;
                foreach (String s in form.Fields.Keys)
                {
                    int type = form.GetFieldType(s);
                    if (type != AcroFields.FIELD_TYPE_SIGNATURE)
                    {
                        f.Add(s);
                    }
                }
                reader.Close();
            }
            catch (System.IO.IOException e)
            {
                // Only IOException is caught; the names gathered so far are returned, and other
                // exceptions reach the caller.
                Console.WriteLine(e.StackTrace);
            }
            return f;
        }

        /// <summary>
        /// Follows filespec to /EF to /F and returns the decoded stream bytes, or null at the first
        /// missing step. The spec must carry /Type /Filespec or /F, so one with no /Type also
        /// yields null.
        /// </summary>
        private static byte[] getAttachmentBytes(PdfReader reader, PdfDictionary filespec)
        {
            if (filespec == null)
                return null;
            PdfName type = (PdfName)PdfReader.GetPdfObject(filespec.Get(PdfName.TYPE));
            if (!PdfName.F.Equals(type) && !PdfName.Filespec.Equals(type))
                return null;
            PdfDictionary ef = (PdfDictionary)PdfReader.GetPdfObject(filespec.Get(PdfName.EF));
            if (ef == null)
                return null;
            PrStream stream = (PrStream)PdfReader.GetPdfObject(ef.Get(PdfName.F));
            if (stream == null)
                return null;

            return PdfReader.GetStreamBytes(stream);
        }

        /// <summary>
        /// Places a signature field with (x, y) as its lower-left corner and w, h as its size:
        /// x=100, y=50, w=200, h=60 gives the rectangle 100,50 to 300,110 on the given 1-based
        /// page. An invisible field gets a fixed 10 by 10 box at 10,10 with the hidden flag instead
        /// of the print flag.
        /// </summary>
        public static void addSignField(Stream inputPdf, Stream outputPdf, string signFieldName, int page, float x, float y, float w, float h, bool visible, bool append)
        {
            try
            {
                PdfReader reader = new PdfReader(inputPdf);

                PdfStamper stamper = new PdfStamper(reader, outputPdf, '\0', append);
                PdfFormField field = PdfFormField.CreateSignature(stamper.Writer);
                Rectangle rectangle;
                if (visible)
                {
                    rectangle = new Rectangle(x, y, x + w, y + h);
                    field.Flags = PdfAnnotation.FLAGS_PRINT;
                }
                else
                {
                    rectangle = new Rectangle(10, 10, 20, 20);
                    field.Flags = PdfAnnotation.FLAGS_HIDDEN;
                }

                field.SetWidget(rectangle, null);
                // Default appearance: Helvetica at size 0, which means auto size, in black.
                field.Put(PdfName.Da, new PdfString("/Helv 0 Tf 0 g"));
                field.FieldName = signFieldName;
                field.Page = page;
                stamper.AddAnnotation(field, page);
                stamper.Close();
                reader.Close();

            }
            catch (Exception ex)
            {
                // Any exception, not only I/O, is wrapped with the signature-field error code.
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_ADD_SIGFIELD, "Error adding signature field: " + ex.Message, ex);
            }
        }
        public static void addSignField(Stream inputPdf, Stream outputPdf, string signFieldName, int page, float x, float y, float w, float h, bool visible)
        {
            // Rewrites the whole file instead of appending an incremental update.
            addSignField(inputPdf, outputPdf, signFieldName, page, x, y, w, h, visible, false);
        }

        public static void addAnnotation(Stream inputPdf, Stream outputPdf, String title, String content, int page, float x, float y, float w, float h)
        {
            try
            {
                PdfReader reader = new PdfReader(inputPdf);
                // Always appends, so the note is added as an incremental update.
                PdfStamper stamper = new PdfStamper(reader, outputPdf, '\0', true);

                PdfAnnotation field = new PdfAnnotation(stamper.Writer, new Rectangle(x, y, x + w, y + h));
                field.Flags = PdfAnnotation.FLAGS_PRINT;
                field.Page = page;
                field.Put(PdfName.Subtype, PdfName.Text);
                // Title and text are encoded as UTF-16 big-endian so that characters outside
                // PDFDocEncoding are kept.
                field.Put(PdfName.T, new PdfString(title, "UnicodeBig"));
                field.Put(PdfName.Contents, new PdfString(content, "UnicodeBig"));

                stamper.AddAnnotation(field, page);
                stamper.Close();
                reader.Close();

            }
            catch (Exception ex)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_ADD_ANNOT, "Error adding annotation: " + ex.Message, ex);
            }
        }



        public static float[] getPageSize(Stream pdf, int page)
        {
            float[] size = null;
            try
            {
                PdfReader reader = new PdfReader(pdf);
                // Unrotated size of the page's media box, in user-space units; page numbers start
                // at 1, and the result is [width, height].
                Rectangle pageRectangle = reader.GetPageSize(page);
                size = new float[2];
                size[0] = pageRectangle.Width;
                size[1] = pageRectangle.Height;
                reader.Close();
            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Error getting page size", e);
            }
            return size;
        }

        /// <summary>
        /// Collects every field whose type is signature, whether signed or not.
        /// </summary>
        public static ArrayList enumerateSignatureFields(Stream pdf)
        {
            ArrayList r = new ArrayList();
            try
            {
                PdfReader reader = new PdfReader(pdf);

                AcroFields form = reader.AcroFields;
                foreach (String s in form.Fields.Keys)
                {
                    int type = form.GetFieldType(s);
                    if (type == AcroFields.FIELD_TYPE_SIGNATURE)
                    {
                        r.Add(s);
                    }
                }
                reader.Close();

            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Error enumerating signature fields", e);
            }
            return r;
        }

        public static Hashtable getFieldPosition(Stream pdf, ArrayList fieldNames)
        {
            Hashtable positions = new Hashtable();
            try
            {
                PdfReader reader = new PdfReader(pdf);
                AcroFields form = reader.AcroFields;

                foreach (String s in fieldNames)
                {
                    // GetFieldPositions gives page, llx, lly, urx and ury for each widget, and
                    // this turns the first widget into page, x, y, width and height. For example,
                    // 1,100,50,300,110 becomes 1,100,50,200,60. For a field with more widgets the
                    // array is longer and the slots after the fifth stay 0; a name not in the form
                    // gives null and throws.
                    float[] r = form.GetFieldPositions(s);
                    float[] rr = new float[r.Length];
                    rr[0] = r[0];
                    rr[1] = r[1];
                    rr[2] = r[2];
                    rr[3] = Math.Abs(r[1] - r[3]);
                    rr[4] = Math.Abs(r[2] - r[4]);
                    // A name listed twice makes Add throw ArgumentException.
                    positions.Add(s, rr);
                }
                reader.Close();

            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Error getting field positions", e);
            }
            return positions;
        }

        public static bool removeField(Stream inPdf, Stream outPdf, String fieldName)
        {
            bool r = false;
            try
            {
                PdfReader reader = new PdfReader(inPdf);
                AcroFields form = reader.AcroFields;
                // False when the form has no field of that name; the stamper below still writes
                // the document to outPdf either way.
                r = form.RemoveField(fieldName);
                // Created after the removal so the written copy already lacks the field; this
                // constructor rewrites the whole file.
                PdfStamper stamper = new PdfStamper(reader, outPdf);
                reader.Close();
                stamper.Close();

            }
            catch (System.IO.IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Error removing field", e);
            }
            catch (DocumentException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Error removing field", e);
            }
            return r;
        }


        public static void addFormField(Stream inputPdf, Stream outputPdf, String formFieldName, int page, float x, float y, float w, float h)
        {
            try
            {
                PdfReader reader = new PdfReader(inputPdf);

                PdfStamper stamper = new PdfStamper(reader, outputPdf, '\0', false);

                // The arguments true, false, 0 mean multiline, not a password field, and no length
                // limit.
                PdfFormField field = PdfFormField.CreateTextField(stamper.Writer, true, false, 0);
                Rectangle rectangle = new Rectangle(x, y, x + w, y + h);
                field.Flags = PdfAnnotation.FLAGS_PRINT;

                field.SetWidget(rectangle, null);
                field.Put(PdfName.Da, new PdfString("/Helv 0 Tf 0 g"));
                field.FieldName = formFieldName;

                field.Page = page;
                stamper.AddAnnotation(field, page);

                stamper.Close();
                reader.Close();

            }
            catch (Exception ex)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_ADD_FORM_FIELD, "Error adding form field: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Prints each attachment name of a fixed local file next to the byte array's type name,
        /// since concatenating a byte[] calls its ToString rather than showing its contents.
        /// </summary>
        private static void test(String[] args)
        {
            try
            {

                Hashtable fs = getAttachments(File.OpenRead("c:/tmpMideVia/tempReceipt.pdf"));
                foreach (Object s in fs.Keys)
                {
                    Console.WriteLine("Anahtar: " + s + " bytes: " + fs[s]);
                }
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
