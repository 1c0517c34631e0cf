/*
 * Holds the result of checking one signature container: a type tag, the signed content bytes,
 * general errors and one status per signer. It also turns these into an overall verdict. An
 * instance is filled either through the setters or by parsing the XML text that toXMLEncoded
 * writes, so the two must keep the same tag names. getStatus folds every signer and, through
 * getAllSigners, every nested counter-signer into one of three codes. debug, toXMLEncoded and
 * getAllErrors all walk the same tree, recursing into the results nested inside each SignerStatus
 * and growing a prefix to show depth.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace DorlaRex.Domain.Verification
{
	[SerializableAttribute]
	public class SignatureVerificationResult
	{

        /// <summary>
        /// Status codes compared against SignerStatus.getStatus; debug also builds message keys
        /// from them, so INVALID looks up "sig_status_1".
        /// </summary>
        public const int VALID = 0;
        public const int INVALID = 1;
        public const int UNKNOWN = 2;

		/// <summary>
		/// Raw signed data; stays null when never set or when the parsed content tag is blank.
		/// </summary>
		private byte[] content;
        /// <summary>
        /// Elements are SignerStatus objects and errors holds VerificationError objects; the loops
        /// below cast each element to those types.
        /// </summary>
        private ArrayList signers;
		private ArrayList errors;

        /// <summary>
        /// Kept only when built with the parameterless constructor; the XML constructor overwrites
        /// it with the parsed type tag.
        /// </summary>
        private string type = "ES";

        #region Constructors, Getters & Setters

        public SignatureVerificationResult()
        {
            this.signers = new ArrayList();
            this.errors = new ArrayList();
        }

		/// <summary>
		/// Rebuilds a result from the text toXMLEncoded produces, reading the type and content tags
		/// and then the errors and signers blocks. Each inner fragment is handed to the
		/// VerificationError or SignerStatus constructor, which parses its own part.
		/// </summary>
		public SignatureVerificationResult(string xmlEncoded)
		{
            this.signers = new ArrayList();
            this.errors = new ArrayList();

            SimpleXmlParser parser  = new SimpleXmlParser(xmlEncoded);

            this.type           = parser.getTagContent("type", false);
			string encodedContent   = parser.getTagContent("content", false);
            // A blank content tag, as written for null content, leaves content null, so a round
            // trip keeps null. Convert.FromBase64String throws a FormatException on text that is
            // not valid Base64.
            if (!encodedContent.Trim().Equals(""))
            {
                this.content        = Convert.FromBase64String(encodedContent);
            }

            SimpleXmlParser errorsParser    = new SimpleXmlParser(parser.getTagContent("errors", true));
            ArrayList errorsArray   = errorsParser.getTagContents("verification-error", true);

            foreach (String error in errorsArray)
            {
                this.errors.Add(new VerificationError(error));
            }

            SimpleXmlParser signersParser   = new SimpleXmlParser(parser.getTagContent("signers", true));
            ArrayList signersArray  = signersParser.getTagContents("signer-status", true);

            foreach (String signer in signersArray)
            {
                this.signers.Add(new SignerStatus(signer));
            }
		}

		/// <summary>
		/// Any INVALID signer, including a nested counter-signer, makes the result INVALID.
		/// Otherwise any UNKNOWN signer or any general error makes it UNKNOWN, and only then is it
		/// VALID. For example, a VALID signer whose counter-signer is INVALID gives INVALID, and a
		/// result with no signers and no errors gives VALID.
		/// </summary>
		public int getStatus()
		{
			int valids      = 0;
			int unknowns    = 0;
			int invalids    = 0;
                
            foreach (SignerStatus ss in this.getSigners())
            {
                // Counter-signers are counted in addition to the top-level signer, which is
                // counted below whether or not it has counter-signatures.
                if ((ss.getCounterSignatures() != null) && (ss.getCounterSignatures().Count != 0))
                {
                    ArrayList allSigners    = new ArrayList();

                    getAllSigners(ss, allSigners);

                    foreach (SignerStatus signer in allSigners)
                    {
                        if (signer.getStatus() == SignatureVerificationResult.VALID)
                        {
                            valids++;
                        }
                        if (signer.getStatus() == SignatureVerificationResult.INVALID)
                        {
                            invalids++;
                        }
                        if (signer.getStatus() == SignatureVerificationResult.UNKNOWN)
                        {
                            unknowns++;
                        }
                    }
                }

                if (ss.getStatus() == SignatureVerificationResult.VALID)
                {
                    valids++;
                }
                if (ss.getStatus() == SignatureVerificationResult.INVALID)
                {
                    invalids++;
                }
                if (ss.getStatus() == SignatureVerificationResult.UNKNOWN)
                {
                    unknowns++;
                }
            }

            if (invalids > 0)
            {
                return SignatureVerificationResult.INVALID;
            }
            if (unknowns > 0)
            {
                return SignatureVerificationResult.UNKNOWN;
            }
            // Only this result's own error list is checked here; signer errors affect the verdict
            // only through each signer's status.
            if (this.errors.Count > 0)
            {
                return SignatureVerificationResult.UNKNOWN;
            }

            return SignatureVerificationResult.VALID;
		}

        /// <summary>
        /// Collects counter-signers depth first, so a counter-signer's own counter-signers are
        /// added before it. Each counter-signature is itself a SignatureVerificationResult, and
        /// only its first signer is taken. For A counter-signed by B, which is counter-signed by C,
        /// the list for A ends as C, B.
        /// </summary>
        private void getAllSigners(SignerStatus signer, ArrayList allSigners)
        {
            ArrayList counterSignatures = signer.getCounterSignatures();

            foreach (SignatureVerificationResult counterSignature in counterSignatures)
            {
                SignerStatus counterSignedSigner = (SignerStatus)counterSignature.getSigners()[0];
                if ((counterSignedSigner.getCounterSignatures() != null) && (counterSignedSigner.getCounterSignatures().Count != 0))
                {
                    getAllSigners(counterSignedSigner, allSigners);
                }
                allSigners.Add(counterSignedSigner);
            }
        }

		public string getType()
		{
			return this.type;
		}

		public void setType(string type)
		{
			this.type = type;
		}

		/// <summary>
		/// The live list is returned, so callers that add to it change this result and its status.
		/// </summary>
		public ArrayList getSigners()
		{
			return this.signers;
		}

        /// <summary>
        /// Stores the given list by reference; its elements must be SignerStatus objects for the
        /// casts in getStatus, debug and toXMLEncoded.
        /// </summary>
        public void setSigners(ArrayList signers)
        {
            this.signers = signers;
        }

		public byte[] getContent()
		{
			return this.content;
		}

		public void setContent(byte[] content)
		{
            this.content = content;
		}

		public ArrayList getErrors()
		{
			return this.errors;
		}

        /// <summary>
        /// Stores the list by reference; elements must be VerificationError objects for the casts
        /// in getStatus, debug, toXMLEncoded and getAllErrors.
        /// </summary>
        public void setErrors(ArrayList errors)
        {
            this.errors = errors;
        }

		#endregion

        #region Utils

        /// <summary>
        /// Produces a human-readable, localized dump of the whole tree; this parameterless form
        /// uses "en".
        /// </summary>
        public string debug()
        {
            return debug("", "en");
        }

        public string debug(string lang)
        {
            return debug("", lang);
        }

        /// <summary>
        /// Each nested result is printed by calling this method on it with the prefix extended by
        /// tabs, so the indentation grows with every level of nesting.
        /// </summary>
        private string debug(string prefix, string lang)
        {

            MemoryStream s = new MemoryStream();
            StreamWriter writer = new StreamWriter(s);

            writer.WriteLine(prefix + "-----" + this.type + "-----");
            // getStatus is computed afresh here, walking all counter-signers.
            writer.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("overall_status", lang) + ": " + VerificationError.getLocalizedMsg("sig_status_" + this.getStatus(), lang));

            if (this.content != null)
            {
                // The preview is the content's first bytes, up to 20. A multi-byte UTF-8
                // character cut at byte 20 comes out as a replacement character.
                byte[] data = new byte[Math.Min(20, this.content.Length)];
                
                if (this.content.Length > 20)
                {
                    Array.Copy(this.content, data, 20);
                }
                else
                {
                    Array.Copy(this.content, data, this.content.Length);
                }

                writer.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("content", lang) + " : " + System.Text.Encoding.UTF8.GetString(data));
            }

            if (errors.Count > 0)
            {
                writer.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("sig_general_errors", lang) + ":");
            }
            foreach (VerificationError error in errors)
            {
                writer.WriteLine(prefix + "\t" + error.ToString(lang));
            }
            foreach (SignerStatus signer in signers)
            {
                writer.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("signer_info", lang) + ":");
                writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("status", lang) + ": " + VerificationError.getLocalizedMsg("sig_status_" + signer.getStatus(), lang) + " " + VerificationError.getLocalizedMsg("signature_date", lang) + ": " + VerificationError.getLocalizedDate(signer.getSigningTime(), lang) + " " + VerificationError.getLocalizedMsg("ts_date", lang) + ": " + VerificationError.getLocalizedDate(signer.getTimeStampDate(), lang));
                writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_format", lang) + ": " + signer.getSignatureFormat());

                // The plain policy OID line is written only when it is non-blank, while the
                // identifier block below is written whenever an identifier object is present.
                if ((signer.getSignaturePolicyOID() != null) && !signer.getSignaturePolicyOID().Trim().Equals(""))
                {
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_oid", lang) + ": " + signer.getSignaturePolicyOID());
                }
                
                if (signer.getSignaturePolicyIdentifier() != null)
                {
                    SignaturePolicyIdentifier identifier    = signer.getSignaturePolicyIdentifier();

                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_identifier", lang) + ": " + identifier.getSignaturePolicyOID());
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_hash_alg", lang) + ": " + identifier.getHashAlgorithmOID());
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_hash", lang) + ": " + identifier.getHashValue());
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_spuri", lang) + ": " + identifier.getSpuri());
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("signature_policy_sp_user_notice", lang) + ": " + identifier.getSpUserNotice());
                }

                if (signer.getErrors().Count > 0)
                {
                    writer.WriteLine(prefix + "\t" + VerificationError.getLocalizedMsg("errors", lang) + ":");
                }
                foreach (VerificationError error in signer.getErrors())
                {
                    writer.WriteLine(prefix + "\t\t" + error.ToString(lang));
                }
                // Nested output is added with Write, not WriteLine, since each nested dump already
                // ends in a newline.
                if (signer.getSignerCertificateVerificationResult() != null)
                {
                    writer.Write(signer.getSignerCertificateVerificationResult().debug(prefix + "\t", lang));
                }
                if (signer.getTimeStamps().Count > 0)
                {
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("timestamps", lang) + ":");
                    foreach (SignatureVerificationResult timestamp in signer.getTimeStamps())
                    {
                        writer.Write(timestamp.debug(prefix + "\t\t", lang));
                    }
                }
                if (signer.getValidationDataTimeStamps().Count > 0)
                {
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("validationdata_timestamps", lang) + ":");
                    foreach (SignatureVerificationResult timestamp in signer.getValidationDataTimeStamps())
                    {
                        writer.Write(timestamp.debug(prefix + "\t\t", lang));
                    }
                }
                if (signer.getArchiveTimeStamps().Count > 0)
                {
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("archive_timestamps", lang) + ":");
                    foreach (SignatureVerificationResult timestamp in signer.getArchiveTimeStamps())
                    {
                        writer.Write(timestamp.debug(prefix + "\t\t", lang));
                    }
                }
                if (signer.getCounterSignatures().Count > 0)
                {
                    writer.WriteLine(prefix + "\t>" + VerificationError.getLocalizedMsg("counter_signatures", lang) + ":");
                    foreach (SignatureVerificationResult countersignature in signer.getCounterSignatures())
                    {
                        writer.Write(countersignature.debug(prefix + "\t\t", lang));
                    }
                }
            }

            // The writer buffers text, so without this flush the stream would still be missing
            // output when it is copied out. A StreamWriter built this way encodes UTF-8 without a
            // byte order mark, which matches the decode below.
            writer.Flush();
            return System.Text.Encoding.UTF8.GetString(s.ToArray());
        }

        public string toXMLEncoded()
        {
            return this.toXMLEncoded("");
        }

        /// <summary>
        /// Writes the tag layout that the string constructor reads back. The prefix indents every
        /// line, and nested errors and signers get two more tabs. Type is written as it stands,
        /// while content is Base64 so its bytes survive as text.
        /// </summary>
        public string toXMLEncoded(string prefix)
        {
            MemoryStream s      = new MemoryStream();
            StreamWriter writer = new StreamWriter(s);

            writer.WriteLine(prefix + "<signature-verification-result>");

            writer.WriteLine(prefix + "\t<type>" + this.type + "</type>");

            // Null content produces an empty content element, which the constructor turns back
            // into null.
            writer.Write(prefix + "\t<content>");
            if (content != null)
            {
                writer.Write(Convert.ToBase64String(content));
            }
            writer.WriteLine("</content>");

            writer.WriteLine(prefix + "\t<errors>");
            foreach (VerificationError error in errors)
            {
                writer.Write(error.toXMLEncoded(prefix + "\t\t"));
            }
            writer.WriteLine(prefix + "\t</errors>");

            writer.WriteLine(prefix + "\t<signers>");
            foreach (SignerStatus signer in signers)
            {
                writer.Write(signer.toXMLEncoded(prefix + "\t\t"));
            }
            writer.WriteLine(prefix + "\t</signers>");

            writer.WriteLine(prefix + "</signature-verification-result>");

            writer.Flush();

            return System.Text.Encoding.UTF8.GetString(s.ToArray());
        }

        public ArrayList getAllErrors(string lang)
        {
            return this.getAllErrors("", lang);
        }

        /// <summary>
        /// Flattens errors from this result and from every signer into one list, each tagged with a
        /// path that shows where it came from.
        /// </summary>
        public ArrayList getAllErrors(string prefix, string lang)
        {
            ArrayList ret   = new ArrayList();

            // A blank or all-whitespace prefix starts a new path. Otherwise the localized word for
            // "signature" is appended after an arrow, so prefix "X" gives "X -> " followed by that
            // word.
            string treePath     = (prefix.Trim().Equals("") ? "" : prefix + " -> ") + VerificationError.getLocalizedMsg("signature", lang);
            VerificationError ve;

            foreach (VerificationError error in this.errors)
            {
                // setPath is called on the clone rather than on the stored error, so the errors
                // held by this result keep whatever path they had.
                ve  = (VerificationError) error.clone();
                ve.setPath(treePath);
                ret.Add(ve);
            }

            foreach (SignerStatus signer in this.signers)
            {
                ret.AddRange(signer.getAllErrors(treePath, lang));
            }

            return ret;
        }

        /// <summary>
        /// Gives the same list as getAllErrors(lang), as an object array holding VerificationError
        /// items.
        /// </summary>
        public object[] getAllErrorsAsArray(string lang)
        {
           ArrayList all    = getAllErrors(lang);

           return all.ToArray();
        }

        #endregion
	}
}
