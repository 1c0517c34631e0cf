/*
 * Collects the outcome of verifying a signed PDF as one SignatureVerificationResult per signature
 * field, keyed by field name. A second table can hold a signed-revision stream per field under the
 * same keys. Results arrive through addSignatureVerificationResult or from an XML string, where
 * each signature-verification-result block rebuilds one result. toXMLEncoded writes each field
 * name and result inside the same signature-verification-result tags the XML constructor looks
 * for.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DorlaRex.Domain.Verification;

namespace DorlaRex.Pdf
{
    public class PdfVerificationResult
	{
		#region constants *************************************************************

		public const int SUCCESS	=	0;
		public const int ERROR		=	1;
		#endregion constants

		#region filed *****************************************************************
        /// <summary>
        /// Filled only by addSignedRevision and independent of signersMap, so a field can have a
        /// result without a revision.
        /// </summary>
        private Hashtable revisionStreams = new Hashtable();
        /// <summary>
        /// Hashtable enumeration order is not insertion order, so the getters and toXMLEncoded may
        /// list fields in any order.
        /// </summary>
        private Hashtable signersMap = new Hashtable();
		private ArrayList errors;
		#endregion filed

		#region constructors **********************************************************

		public PdfVerificationResult() 
		{
			this.errors		=	new ArrayList(); 
		}

		public PdfVerificationResult(string xmlEncoded) 
		{
			this.errors		=	new ArrayList(); 
			SimpleXmlParser parser = new SimpleXmlParser(xmlEncoded);

			ArrayList xmlResults = parser.getTagContents("signature-verification-result", true);

			foreach ( String xmlResult in xmlResults)
			{
				
				
				SimpleXmlParser resultParser = new SimpleXmlParser(xmlResult);

				string signatureFieldName = resultParser.getTagContent("signature-field-name", false);

				// Hashtable.Add throws on a repeated field name, so XML holding two blocks with
				// the same name fails construction.
				this.signersMap.Add(signatureFieldName, new SignatureVerificationResult(xmlResult));
			}

		}

		#endregion constructors

		#region public methods ********************************************************

		public ArrayList getSignatureFieldNames() 
		{
			ArrayList signatureFieldNames		=	new ArrayList();
			// Keys are copied into a new list, so callers can change it without touching the map.
			signatureFieldNames.AddRange(signersMap.Keys);
			return signatureFieldNames;
		}
		
		public object[] getSignatureFieldNamesAsArray() 
		{
			ArrayList signatureFieldNames		=	getSignatureFieldNames();
			return signatureFieldNames.ToArray();
		}
		
		public ArrayList getSignatureVerificationResults() 
		{
			ArrayList signedResults				=	new ArrayList();
			signedResults.AddRange(signersMap.Values);
			return signedResults;
		}
		
		public SignatureVerificationResult getSignatureVerificationResult(String  signatureFieldName) 
		{
			// The Hashtable indexer gives null for an unknown field name, so callers must check
			// the result.
			return	(SignatureVerificationResult) signersMap[ signatureFieldName];
		}

        public void addSignatureVerificationResult(String  signatureFieldName, SignatureVerificationResult signatureVerificationResult)
        {
            signersMap.Add(signatureFieldName, signatureVerificationResult);
        }

        public void addSignedRevision(String signatureFieldName, Stream inputStream)
        {
            // The stream is stored as given and not read here, so its position and lifetime stay
            // with the caller.
            revisionStreams.Add(signatureFieldName, inputStream);
        }

        public Stream getSignedRevision(String signatureFieldName)
        {
            return  (Stream) revisionStreams[signatureFieldName];
        }

		/**
		 * Used internally no need to use directly.
		 */
		public string toXMLEncoded(string prefix) 
		{
			MemoryStream memoryStream		=	new MemoryStream();
			StreamWriter writer	=	new StreamWriter(memoryStream);
			foreach (String signatureFieldName in signersMap.Keys) {

				SignatureVerificationResult signatureVerificationResult = (SignatureVerificationResult) signersMap[  signatureFieldName];
				
				writer.WriteLine(prefix + "<signature-verification-result>");
				writer.WriteLine(prefix + "\t<signature-field-name>" + signatureFieldName + "</signature-field-name>");
				writer.WriteLine(prefix + "\t<type>" + signatureVerificationResult.getType() + "</type>");
				writer.WriteLine(prefix + "\t<errors>");
				foreach (VerificationError error in signatureVerificationResult.getErrors()) 
				{
					writer.WriteLine(error.toXMLEncoded(prefix + "\t\t"));
				}
				writer.WriteLine(prefix + "\t</errors>");
				writer.WriteLine(prefix + "\t<signers>");

				foreach (SignerStatus  signerStatus  in signatureVerificationResult.getSigners()) 
				{
					writer.Write( signerStatus.toXMLEncoded(prefix + "\t\t"));
				} 

				writer.WriteLine(prefix + "\t</signers>");
				writer.WriteLine(prefix + "</signature-verification-result>");
			}

			
			// StreamWriter buffers text, so without this flush ToArray would miss the last lines;
			// its default UTF-8 matches the decoding below.
			writer.Flush();

			return UTF8Encoding.UTF8.GetString(memoryStream.ToArray());
		}
		#endregion public methods
	}
}
