using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorlaRex.Api;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using DorlaRex.Domain.Verification;

namespace DorlaRex.Pdf
{
	/// <summary>
	/// Implements	PDF file verification functionalities.
	/// </summary>

    public class PdfVerifier
	{
        private MideViaClientAPI clientAPI;

		#region constructor ***********************************************************


		/// <summary>
		/// Instantiates a <see cref="PdfVerifier"/>. This constructor is used when only CMS or PAdES verify or content verify
		/// functions will be used.
		/// </summary>
		public PdfVerifier() 
		{
			clientAPI = null;
		}

		/// <summary>
		/// Instantiates a <see cref="PdfVerifier"/> if full verification will be performed.
		/// </summary>
		/// <param name="clientAPI">client API instance <see cref="T:DorlaRex.Api.MideViaClientAPI"/></param>
		public PdfVerifier(DorlaRex.Api.MideViaClientAPI clientAPI) 
		{
			this.clientAPI = clientAPI;
		}
		#endregion constructor

		#region public methods ********************************************************

		/// <summary>
		/// Sets the client API instance used for verification.
		/// </summary>
		/// <param name="clientAPI">client API instance <see cref="T:DorlaRex.Api.MideViaClientAPI"/></param>
		public void setClientApi(DorlaRex.Api.MideViaClientAPI clientAPI)
		{
			this.clientAPI = clientAPI;
		}

		/// <summary>
		/// Verifies PDF file as either CMS or PAdES ...
		/// 
		/// @param	pdfToVerify                      PDF document in ByteArrayOutputStream format
		/// @return	PDFVerificationResult       contains signer certificate and verification result details
		/// @see	PDFVerificationResult
		/// @throws	DorlaRexException
		/// @see	DorlaRexException
		/// </summary>
		/// <param name="pdfToVerify">pdf containing the signature</param>
        /// <param name="digestAlgorithm">Digest algorithm. can be SHA-1, SHA-256, SHA-384, SHA-512</param>
        /// <param name="includeSignedRevisions">include signed revision labels in the verification result</param>
		/// <returns>The result of the pdf verification file</returns>
		/// <exception cref="T:DorlaRex.DorlaRexException">thrown when pdf file cannot be readed or anything goes wrong</exception>
        public PdfVerificationResult verify(Stream pdfToVerify, string digestAlgorithm,bool includeSignedRevisions)
        {
            PdfVerificationResult pdfVerificationResult = null;
            try
            {
                // The whole stream is read into memory once so the same bytes can back both the
                // PdfReader and, on the DSS path, a fresh stream for the client.
                byte[] pdfBytes = streamToByteArray(pdfToVerify);


                // read PDF file
                PdfReader reader = new PdfReader(pdfBytes);
                PdfDictionary catalog = reader.Catalog;

                // A DSS dictionary in the catalog marks the file as long-term archival, so the
                // whole document goes to the client in one call; without it every signature field
                // is checked one by one below.
                PdfDictionary dssDict = catalog.GetAsDict(new PdfName("DSS"));

                // CMS
                if (dssDict == null)
                {
                    pdfVerificationResult = new PdfVerificationResult();

                    // get signature names (i.e., signature fields names) in the document 
                    // sorted descending order by their position in the file.

                    AcroFields acroFields = reader.AcroFields;
                    IList<string> signatureNames = acroFields.GetSignatureNames();
                    foreach (String signatureName in signatureNames)
                    {
                        // A field without an M entry is verified with a null date.
                        String date = null;

                        PdfDictionary dict = acroFields.GetSignatureDictionary(signatureName);

                        PdfString contents = (PdfString)PdfReader.GetPdfObject(dict.Get(PdfName.Contents));
                        PdfString signDate = (PdfString)PdfReader.GetPdfObject(dict.Get(PdfName.M));

                        if (signDate != null)
                        {
                            // Apostrophes are stripped from the PDF date and a leading "D:"
                            // removed, so "D:20200101120000+03'00'" becomes "20200101120000+0300".
                            String conv = signDate.ToString().Replace("'", "");
                            if (conv.StartsWith("D:"))
                            {
                                date = conv.Substring(2);
                            }
                            else
                            {
                                date = conv;
                            }
                        }

                        byte[] cms = contents.GetOriginalBytes();
                        // The hash and the content are both built from the same ByteRange, so the
                        // client gets the digest and the exact bytes it was computed over.
                        byte[] hash = getByteRangeHash(reader, dict, digestAlgorithm);
                        Stream content = new MemoryStream(getByteRange(reader, dict));
                        // Both the CMS path and the DSS path dereference clientAPI, so a verifier
                        // built with the parameterless constructor throws here unless setClientApi
                        // was called first.
                        SignatureVerificationResult signatureVerificationResult = clientAPI.verifySignaturePades(new MemoryStream(cms), Convert.ToBase64String(hash), null, null, content, date);
                        // store signed revision to result , if verification will be continued with timestamp token verification
                        // it allows to verify timestamp token over signed revision (because of gear icon in Adobe Reader).
                        if (includeSignedRevisions)
                        {
                            // Revisions are keyed by field name in a Hashtable; a repeated field
                            // name would throw on Add and surface as a pdf-03 error.
                            pdfVerificationResult.addSignedRevision(signatureName, acroFields.ExtractRevision(signatureName));
                        }
                        pdfVerificationResult.addSignatureVerificationResult(signatureName, signatureVerificationResult);
                    }

                }
                // PAdES DSS
                else
                {
                    pdfVerificationResult = clientAPI.verifyPAdESSignature(new MemoryStream(pdfBytes), null, null);
                }
            }
            catch (Exception e)
            {
                // Every failure, including a client verification error or a missing field entry,
                // is reported as the same pdf-03 "I/O Error" code; the inner exception carries the
                // real cause.
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "I/O Error", e);
            }

            return pdfVerificationResult;
        }

        /// <summary>
        /// Verifies PDF file as either CMS or PAdES ...
        /// 
        /// @param	pdfToVerify                      PDF document in ByteArrayOutputStream format
        /// @return	PDFVerificationResult       contains signer certificate and verification result details
        /// @see	PDFVerificationResult
        /// @throws	DorlaRexException
        /// @see	DorlaRexException
        /// </summary>
        /// <param name="pdfToVerify">pdf containing the signature</param>
        /// <param name="digestAlgorithm">Digest algorithm. can be SHA-1, SHA-256, SHA-384, SHA-512</param>
        /// <param name="includeSignedRevisions">include signed revision labels in the verification result</param>
        /// <returns>The result of the pdf verification file</returns>
        /// <exception cref="T:DorlaRex.DorlaRexException">thrown when pdf file cannot be readed or anything goes wrong</exception>
        public PdfVerificationResult verify(byte[] pdfToVerify, string digestAlgorithm, bool includeSignedRevisions)
        {
            return verify(new MemoryStream(pdfToVerify),digestAlgorithm,includeSignedRevisions);
        }

		/// <summary>
		/// Converts PDF document to cms message and signed contend and returns them to convetedCMS and convertedContent parameters.
		/// This methos is an utility method use only if you know what you are doing.
		/// 
		/// @param	pdfToConvert                     pdf to convert
		/// @param	convertedCMS                     ByteArrayOutputStream to convert into
		/// @param	convertedContent                 ByteArrayOutputStream to convert into
		/// @param	signatureIndex                   index of signature to convert
		/// @see	DorlaRexException
		/// </summary>
		/// <param name="pdfToConvert"></param>
		/// <param name="convertedCMS"></param>
		/// <param name="convertedContent"></param>
		/// <param name="signatureIndex"></param>
		public void convertToCMS(Stream pdfToConvert,  Stream convertedCMS, Stream convertedContent, int signatureIndex)
		{
			try
			{
				// read PDF file
				PdfReader reader = new PdfReader(pdfToConvert);

				// get signature names (i.e., signature fields names) in the document 
				// sorted descending order by their position in the file.
				AcroFields acroFields = reader.AcroFields;
				// get signature names (i.e., signature fields names) in the document 
				// sorted descending order by their position in the file.
				IList<string> signatureNames = acroFields.GetSignatureNames();

				// collect signers based on the sorted signature names
				int index = 1;
				foreach ( String signatureName in signatureNames) 
				{ 

					// signatureIndex is 1-based: index starts at 1 and is compared before
					// increment. An index of zero, a negative index or one past the count matches
					// nothing, and is reported as a conversion error below.
					if(index++ == signatureIndex)
					{

						PdfDictionary dict = acroFields.GetSignatureDictionary(signatureName);

						PdfString contents = (PdfString) PdfReader.GetPdfObject(dict.Get(PdfName.Contents));

						byte[] cms = contents.GetOriginalBytes();
						byte[] content = getByteRange(reader, dict);

						// On a match, both output streams and the input stream are closed, so
						// callers cannot write to or read from them afterwards.
						convertedCMS.Write(cms,0,cms.Length);
						convertedCMS.Close();
					
						convertedContent.Write(content,0,content.Length);
						convertedContent.Close();

						pdfToConvert.Close();

						break;
					}
				}
				if (signatureIndex < 1 || signatureIndex >= index)
				{
					throw new ArgumentOutOfRangeException("signatureIndex", "No signature at index " + signatureIndex);
				}
			}
			catch (Exception e)
			{
				throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "Conversion Error", e);
			}
		}
        #endregion public methods

        #region private methods *******************************************************

        /// <summary>
        /// Reads each (start, length) pair of the ByteRange and hashes their concatenation; for [0,
        /// 1000, 5000, 2000] it hashes bytes 0-999 followed by 5000-6999, skipping the embedded
        /// signature.
        /// </summary>
        private byte[] getByteRangeHash(PdfReader reader, PdfDictionary v, string digestAlgorithm)
        {
            PdfArray b = (PdfArray)PdfReader.GetPdfObject(v.Get(PdfName.Byterange));
            RandomAccessFileOrArray rf = reader.SafeFile;
            try
            {
                // The algorithm name is mapped through MideViaClientAPI before
                // HashAlgorithm.Create, so the caller passes names like "SHA-256" rather than .NET
                // names.
                HashAlgorithm hashAlgorithm = System.Security.Cryptography.HashAlgorithm.Create(MideViaClientAPI.getAlgorithmName(digestAlgorithm));
                MemoryStream mStream = new MemoryStream();
                rf.ReOpen();
                byte[] buf = new byte[8192];
                IList<PdfObject> arrayList = b.ArrayList;
                // k advances twice per pass, once inside the length read and once at the end, so
                // the ByteRange array must hold an even number of entries or the length lookup
                // goes out of range.
                for (int k = 0; k < arrayList.Count; )
                {
                    int start = ((PdfNumber)arrayList[k]).IntValue;
                    int length = ((PdfNumber)arrayList[++k]).IntValue;
                    rf.Seek(start);
                    while (length > 0)
                    {
                        int rd = rf.Read(buf, 0, Math.Min(length, buf.Length));
                        // A short or zero read at end of file stops the segment early instead of
                        // looping forever, so a ByteRange past the file end yields fewer bytes
                        // rather than an error.
                        if (rd <= 0)
                        {
                            break;
                        }
                        length -= rd;
                        mStream.Write(buf, 0, rd);
                    }
                    k++;
                }
                mStream.Flush();
                return hashAlgorithm.ComputeHash(mStream.ToArray());
            }
            finally
            {
              
                    // A failure while closing the file is only printed, so it never hides the
                    // result or the original exception.
                    try
                    {
                        rf.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
            }
        }
        /// <summary>
        /// Same ByteRange walk as getByteRangeHash, but returns the raw signed bytes instead of
        /// their digest.
        /// </summary>
        private byte[] getByteRange(PdfReader reader, PdfDictionary v)
        {
            PdfArray b = (PdfArray)PdfReader.GetPdfObject(v.Get(PdfName.Byterange));

            RandomAccessFileOrArray rf = reader.SafeFile;
            MemoryStream bout = new MemoryStream();
            try
            {
                rf.ReOpen();
                byte[] buf = new byte[8192];
                IList<PdfObject> arrayList = b.ArrayList;
                for (int k = 0; k < arrayList.Count; )
                {
                    int start = ((PdfNumber)arrayList[k]).IntValue;
                    int length = ((PdfNumber)arrayList[++k]).IntValue;
                    rf.Seek(start);
                    while (length > 0)
                    {
                        int rd = rf.Read(buf, 0, Math.Min(length, buf.Length));
                        if (rd <= 0)
                        {
                            break;
                        }
                        length -= rd;
                        bout.Write(buf, 0, rd);
                    }
                    k++;
                }
                return bout.ToArray();
            }
            finally
            {
                try
                {
                    rf.Close();
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                }
            }
        }

		/// <summary>
		/// Returns null for a null stream; otherwise copies from the current position to the end in
		/// 1 KB chunks.
		/// </summary>
		public static byte[] streamToByteArray(Stream stream)
		{
			if(stream == null)
				return null;

			MemoryStream ms = new MemoryStream ();

			byte [] buffer = new byte[1024];

			int read = 0;

			while((read = stream.Read(buffer, 0, buffer.Length)) > 0 )
			{
				ms.Write( buffer, 0, read);
			}

			ms.Flush();

			return ms.ToArray();
		}
		#endregion private methods
	}
}
