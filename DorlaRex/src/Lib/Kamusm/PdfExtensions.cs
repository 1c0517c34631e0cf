using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using iTextSharp.text.pdf;

namespace DorlaRex.Lib.Kamusm
{
    /// <summary>
    /// The members of iTextSharp 4.x that PdfSigner calls and that the port keeps private.
    /// </summary>
    public static class PdfExtensions
    {
        private const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The prepared file that PreClose leaves in the appearance's in-memory buffer when
        /// CreateSignature got a null stream.
        /// </summary>
        public static byte[] GetSignedPdfBytes(this PdfSignatureAppearance appearance)
        {
            byte[] buffer = (byte[])typeof(PdfSignatureAppearance).GetField("_bout", PRIVATE).GetValue(appearance);
            int length = (int)typeof(PdfSignatureAppearance).GetField("_boutLen", PRIVATE).GetValue(appearance);
            byte[] bytes = new byte[length];
            Array.Copy(buffer, bytes, length);
            return bytes;
        }

        /// <summary>
        /// The placeholders reserved by PreClose, from PdfName to the PdfLiteral whose Position is
        /// its byte offset in the buffer of GetSignedPdfBytes.
        /// </summary>
        public static Hashtable GetExclusionLocations(this PdfSignatureAppearance appearance)
        {
            IDictionary<PdfName, PdfLiteral> locations = (IDictionary<PdfName, PdfLiteral>)typeof(PdfSignatureAppearance)
                .GetField("_exclusionLocations", PRIVATE).GetValue(appearance);
            Hashtable table = new Hashtable();
            if (locations != null)
            {
                foreach (KeyValuePair<PdfName, PdfLiteral> entry in locations)
                {
                    table[entry.Key] = entry.Value;
                }
            }
            return table;
        }

        /// <summary>
        /// Writes the store as the catalog's /DSS dictionary (/Certs, /OCSPs, /CRLs arrays of
        /// streams), as part of the stamper's update.
        /// </summary>
        public static void addDocumentSecurityStore(this PdfStamper stamper, PdfDocumentSecurityStore dss)
        {
            PdfWriter writer = stamper.Writer;
            PdfDictionary dssDictionary = new PdfDictionary();
            dssDictionary.Put(new PdfName("Certs"), toStreamArray(writer, dss.getCertificates()));
            dssDictionary.Put(new PdfName("OCSPs"), toStreamArray(writer, dss.getOcspResponses()));
            dssDictionary.Put(new PdfName("CRLs"), toStreamArray(writer, dss.getCrls()));

            PdfDictionary catalog = stamper.Reader.Catalog;
            catalog.Put(new PdfName("DSS"), writer.AddToBody(dssDictionary).IndirectReference);
            writer.GetType().GetMethod("MarkUsed", PRIVATE, null, new[] { typeof(PdfObject) }, null)
                .Invoke(writer, new object[] { catalog });
        }

        private static PdfArray toStreamArray(PdfWriter writer, IList<byte[]> items)
        {
            PdfArray array = new PdfArray();
            foreach (byte[] item in items)
            {
                PdfStream stream = new PdfStream(item);
                stream.FlateCompress();
                array.Add(writer.AddToBody(stream).IndirectReference);
            }
            return array;
        }
    }
}
