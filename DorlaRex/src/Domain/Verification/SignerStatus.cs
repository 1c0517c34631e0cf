namespace DorlaRex.Domain.Verification
{
	using System;
	using System.Collections;
	using System.Text;
	using System.Security.Cryptography.X509Certificates;
	

	/// <summary>
	/// Result for one signer of a signed document. The XML text form written by toXMLEncoded is
	/// read back by the string constructor, so tag names and date encoding must match on both
	/// sides.
	/// </summary>
	[Serializable]
	public class SignerStatus 
	{
		public const int VALID = 0;
		public const int INVALID = 1;
		public const int UNKNOWN = 2;

		private int  status = UNKNOWN;
		private X509Certificate signerCertificate;
		private CertificateVerificationResult signerCertificateVerificationResult;
		private DateTime timeStampDate;
		private DateTime validationDataTimeStampDate;
		private DateTime archiveTimeStampDate;
		private ArrayList timeStamps;
		private ArrayList validationDataTimeStamps;
		private ArrayList archiveTimeStamps;
		private X509Certificate latestTimestampCertificate;

		private ArrayList counterSignatures;
		private ArrayList errors;
		private DateTime signingTime;
		private string messageDigest;
		private string contentType;
		private string signature;
		private string digestAlgorithm;
		private string signatureAlgorithm;
		private string signaturePolicyOID;
		private SignaturePolicyIdentifier signaturePolicyIdentifier;
		private string signatureFormat;

		public SignerStatus()
		{
			timeStamps=new ArrayList();
			validationDataTimeStamps=new ArrayList();
			archiveTimeStamps=new ArrayList();
			errors=new ArrayList();
			counterSignatures=new ArrayList();
		}

		/// <summary>
		/// Rebuilds a status from the text written by toXMLEncoded. Every list starts empty, so a
		/// missing section leaves an empty list rather than null.
		/// </summary>
		public SignerStatus(string xmlEncoded)
		{
			timeStamps=new ArrayList();
			validationDataTimeStamps=new ArrayList();
			archiveTimeStamps=new ArrayList();
			errors=new ArrayList();
			counterSignatures=new ArrayList();
			SimpleXmlParser parser=new SimpleXmlParser(xmlEncoded);
			// A missing or non-numeric status tag makes Convert.ToInt32 throw, so the text must
			// come from toXMLEncoded.
			status=Convert.ToInt32(parser.getTagContent("status",false));
			signatureFormat=parser.getTagContent("signature-format",false);
			CertificateVerificationResult resultBuilder=new CertificateVerificationResult();
			signerCertificate=resultBuilder.toX509Certificate(parser.getTagContent("signer-certificate",false));
			long timeMillis=Convert.ToInt64(parser.getTagContent("signing-time",false));
			signaturePolicyOID=parser.getTagContent("signature-policy-oid",false);

			// The policy identifier block is optional. It is built only when its content holds
			// more than whitespace, otherwise signaturePolicyIdentifier stays null.
			string sigPolIdEncoded=parser.getTagContent("signature-policy-identifier",true);
			if(sigPolIdEncoded!=null && !sigPolIdEncoded.Trim().Equals(""))
			{
				SimpleXmlParser parserSigPol=new SimpleXmlParser(sigPolIdEncoded);
				string idSigPolPolicyOID=parserSigPol.getTagContent("identifier",false);
				string idSigPolHashAlgorithmOID=parserSigPol.getTagContent("doc-digest-algorithm",false);
				string idSigPolHashValue=parserSigPol.getTagContent("doc-digest",false);
				string idSigPolSpuri=parserSigPol.getTagContent("spuri",false);
				string idSigPolSpUserNotice=parserSigPol.getTagContent("sp-user-notice",false);
				signaturePolicyIdentifier=new SignaturePolicyIdentifier(idSigPolPolicyOID,idSigPolHashAlgorithmOID,idSigPolHashValue,idSigPolSpuri);
				signaturePolicyIdentifier.setSpUserNotice(idSigPolSpUserNotice);
			}

			// Dates are stored as milliseconds since 1970-01-01 UTC, with 0 standing for
			// DateTime.MinValue. They are read as local time, so 3600000 with a +1h offset becomes
			// 1970-01-01 02:00.
			if(timeMillis==0)signingTime=DateTime.MinValue;
			else signingTime=(new DateTime(1970,1,1)+new TimeSpan(timeMillis*TimeSpan.TicksPerMillisecond)).ToLocalTime();
			messageDigest=parser.getTagContent("message-digest",false);
			contentType=parser.getTagContent("content-type",false);
			digestAlgorithm=parser.getTagContent("digest-algorithm",false);
			signatureAlgorithm=parser.getTagContent("signature-algorithm",false);
			signature=parser.getTagContent("signature",false);
			// Same millisecond encoding and zero rule as the signing time.
			timeMillis=Convert.ToInt64(parser.getTagContent("timestamp-date",false));
			if(timeMillis==0)timeStampDate=DateTime.MinValue;
			else timeStampDate=(new DateTime(1970,1,1)+new TimeSpan(timeMillis*TimeSpan.TicksPerMillisecond)).ToLocalTime();
			// Same millisecond encoding and zero rule as the signing time.
			timeMillis=Convert.ToInt64(parser.getTagContent("validationdata-timestamp-date",false));
			if(timeMillis==0)validationDataTimeStampDate=DateTime.MinValue;
			else validationDataTimeStampDate=(new DateTime(1970,1,1)+new TimeSpan(timeMillis*TimeSpan.TicksPerMillisecond)).ToLocalTime();
			// Same millisecond encoding and zero rule as the signing time.
			timeMillis=Convert.ToInt64(parser.getTagContent("archive-timestamp-date",false));
			if(timeMillis==0)archiveTimeStampDate=DateTime.MinValue;
			else archiveTimeStampDate=(new DateTime(1970,1,1)+new TimeSpan(timeMillis*TimeSpan.TicksPerMillisecond)).ToLocalTime();
			string tmpCertVerResult=parser.getTagContent("certificate-verification-result",true);
			// An empty certificate result leaves signerCertificateVerificationResult null.
			// getStatus then fails for a VALID status, because it reads that result.
			if(!tmpCertVerResult.Trim().Equals(""))
			{
				signerCertificateVerificationResult=new CertificateVerificationResult(tmpCertVerResult);
			}
			
			// Each section holds zero or more results, and they are added in document order.
			SimpleXmlParser parserTimeStamps=new SimpleXmlParser(parser.getTagContent("timestamps",true));
			ArrayList timestampsList=parserTimeStamps.getTagContents("signature-verification-result",true);
			foreach (string content in timestampsList) 
			{
				timeStamps.Add(new SignatureVerificationResult(content));
			}

			parserTimeStamps=new SimpleXmlParser(parser.getTagContent("validationdata-timestamps",true));
			timestampsList=parserTimeStamps.getTagContents("signature-verification-result",true);
			foreach (string content in timestampsList) 
			{
				validationDataTimeStamps.Add(new SignatureVerificationResult(content));
			}
			
			parserTimeStamps=new SimpleXmlParser(parser.getTagContent("archive-timestamps",true));
			timestampsList=parserTimeStamps.getTagContents("signature-verification-result",true);
			foreach (string content in timestampsList) 
			{
				archiveTimeStamps.Add(new SignatureVerificationResult(content));
			}

			// Errors go through the same parser steps, but their tag is "verification-error".
			parserTimeStamps=new SimpleXmlParser(parser.getTagContent("errors",true));
			timestampsList=parserTimeStamps.getTagContents("verification-error",true);
			foreach (string content in timestampsList) 
			{
				errors.Add(new VerificationError(content));
			}


			parserTimeStamps=new SimpleXmlParser(parser.getTagContent("counter-signatures",true));
			timestampsList=parserTimeStamps.getTagContents("signature-verification-result",true);
			foreach (string content in timestampsList) 
			{
				counterSignatures.Add(new SignatureVerificationResult(content));
			}

		}
		/// <summary>
		/// return the status of this signer
		/// </summary>
		/// <returns>VALID:      all information provided in this signer is valid, and all signer certificate are valiated against a root ca</returns>
		/// <returns>INVALID:    i.e. signature is not valid, document may have changed</returns>
		/// <returns>UNKNOWN:    unable to confirm validity of the signer certificate, i.e. certificate has been revoked or problems are encountered during revokation checking</returns>
		public int getStatus()
		{
			// A non-VALID stored status wins. Only VALID defers to the certificate result, which
			// must then be set. Any unrecognized certificate status maps to UNKNOWN.
			if(status!=VALID)return status;
			int  certResult=signerCertificateVerificationResult.getStatus();
			if(certResult==CertificateVerificationResult.CERT_VALID)return VALID;
			if(certResult==CertificateVerificationResult.CERT_INVALID)return INVALID;
			if(certResult==CertificateVerificationResult.CERT_UNKNOWN)return UNKNOWN;
			return UNKNOWN;
		}

		/// <summary>
		/// set the status of this signer
		/// </summary>
		/// <param name="status">
		/// VALID:	signature is valid, document has not changed, in addition, the signer certificate is validated 
		///			against a root ca, and all intermediate certificates are not known to be revoked
		/// INVALID:signature is not valid, i.e. signature is not valid or document may have changed
		/// UNKNOWN:unable to confirm validity of the signer certificate, i.e. certificate has been revoked or 
		///			a problem is encountered during revokation checking
		/// </param>
		public void setStatus(int status)
		{
			this.status=status;
		}

		/// <summary>
		/// return the signer certificate
		/// </summary>
		/// <returns></returns>
		public X509Certificate getSignerCertificate()
		{
			return signerCertificate;
		}

		/// <summary>
		/// return a base64 encoded version of the signer certificate,
		/// </summary>
		/// <returns></returns>
		public string getSignerCertificateBase64()
		{
			// Without a certificate this returns an empty string rather than null.
			if(signerCertificate==null)return "";
			return Convert.ToBase64String(signerCertificate.GetRawCertData());
		}

		/// <summary>
		/// set the signer certificate
		/// </summary>
		/// <param name="signerCertificate">X509Certificate</param>
		public void setSignerCertificate(X509Certificate signerCertificate)
		{
			this.signerCertificate=signerCertificate;
		}

		/// <summary>
		/// return the time stamp date, if a timestamp is available
		/// </summary>
		/// <returns></returns>
		public DateTime getTimeStampDate()
		{
			return timeStampDate;
		}
		public void setTimeStampDate(DateTime timeStampDate)
		{
			this.timeStampDate=timeStampDate;
		}
		/// <summary>
		/// return an ArrayList of SignatureVerificationResults containing results of timestamps verification
		/// </summary>
		/// <returns></returns>
		public ArrayList getTimeStamps()
		{
			return timeStamps;
		}
		public void setTimeStamps(ArrayList timeStamps)
		{
			this.timeStamps=timeStamps;
		}

		/// <summary>
		/// return the validation data time stamp
		/// </summary>
		/// <returns></returns>
		public DateTime getValidationDataTimeStampDate()
		{
			return validationDataTimeStampDate;
		}
		public void setValidationDataTimeStampDate(DateTime validationDataTimeStampDate)
		{
			this.validationDataTimeStampDate=validationDataTimeStampDate;
		}
		/// <summary>
		/// return the ArrayList of SignatureVerificationResults containg the verification results of validation data time stamps
		/// </summary>
		/// <returns></returns>
		public ArrayList getValidationDataTimeStamps()
		{
			return validationDataTimeStamps;
		}
		public void setValidationDataTimeStamps(ArrayList validationDataTimeStamps)
		{
			this.validationDataTimeStamps=validationDataTimeStamps;
		}

		/// <summary>
		/// return the archive time stamp
		/// </summary>
		/// <returns></returns>
		public DateTime getArchiveTimeStampDate()
		{
			return archiveTimeStampDate;
		}
		public void setArchiveTimeStampDate(DateTime archiveTimeStampDate)
		{
			this.archiveTimeStampDate=archiveTimeStampDate;
		}
		/// <summary>
		/// return the ArrayList of SignatureVerificationResults containg the verification results of archive time stamps
		/// </summary>
		/// <returns></returns>
		public ArrayList getArchiveTimeStamps()
		{
			return archiveTimeStamps;
		}
		public void setArchiveTimeStamps(ArrayList archiveTimeStamps)
		{
			this.archiveTimeStamps=archiveTimeStamps;
		}

		/// <summary>
		/// return the certificate expiration date
		/// the expiration date is determined by certificate that secures the most 
		/// recent time stamp found in the signature. If time stamps are not available, the
		/// expiration date of the signer certificate will be returned
		/// </summary>
		/// <returns></returns>
		public DateTime getExpirationDate()
		{
			// Falls back to the signer certificate when no timestamp certificate is found, and to
			// MinValue when neither exists. The expiration string is parsed with the current
			// culture.
			X509Certificate latestTimestampCert=getLatestTimestampCertificate();
			if (latestTimestampCert==null)
				if (signerCertificate!=null)
				{
						return DateTime.Parse(signerCertificate.GetExpirationDateString());
				}
				else
					return DateTime.MinValue;
			else
				return DateTime.Parse(latestTimestampCert.GetExpirationDateString());
		}
		
		/// <summary>
		/// returns the latest time stamp certificate that secures the most recent time stamp
		/// </summary>
		/// <returns></returns>
		public X509Certificate getLatestTimestampCertificate()
		{
			// The result is cached after the first hit. Later changes to the timestamp lists are
			// not seen once a certificate has been found.
			if(latestTimestampCertificate!=null)return latestTimestampCertificate;
			DateTime latestDate=DateTime.MinValue;
			// Archive timestamps take priority, then validation-data timestamps, then plain
			// timestamps. Within one group, the certificate that expires last wins. Each result
			// must have at least one signer that has a certificate.
			foreach (SignatureVerificationResult result in archiveTimeStamps) 
			{
				SignerStatus signerStatus = ((SignerStatus)result.getSigners()[0]);
				DateTime expDate=DateTime.Parse(signerStatus.getSignerCertificate().GetExpirationDateString());
				if(latestDate==DateTime.MinValue)
				{
					latestDate=expDate;
					latestTimestampCertificate=signerStatus.getSignerCertificate();
				}
				else
				{
					if(expDate>latestDate)
					{
						latestDate=expDate;
						latestTimestampCertificate=signerStatus.getSignerCertificate();
					}
				}
			}
			if(latestTimestampCertificate!=null)return latestTimestampCertificate;
			foreach (SignatureVerificationResult result in validationDataTimeStamps) 
			{
				SignerStatus signerStatus = ((SignerStatus)result.getSigners()[0]);
				DateTime expDate=DateTime.Parse(signerStatus.getSignerCertificate().GetExpirationDateString());
				if(latestDate==DateTime.MinValue)
				{
					latestDate=expDate;
					latestTimestampCertificate=signerStatus.getSignerCertificate();
				}
				else
				{
					if(expDate>latestDate)
					{
						latestDate=expDate;
						latestTimestampCertificate=signerStatus.getSignerCertificate();
					}
				}
			}
			if(latestTimestampCertificate!=null)return latestTimestampCertificate;
			foreach (SignatureVerificationResult result in timeStamps)
			{
				SignerStatus signerStatus = ((SignerStatus)result.getSigners()[0]);
				DateTime expDate=DateTime.Parse(signerStatus.getSignerCertificate().GetExpirationDateString());
				if(latestDate==DateTime.MinValue)
				{
					latestDate=expDate;
					latestTimestampCertificate=signerStatus.getSignerCertificate();
				}
				else
				{
					if(expDate>latestDate)
					{
						latestDate=expDate;
						latestTimestampCertificate=signerStatus.getSignerCertificate();
					}
				}
			}

			if(latestTimestampCertificate!=null)return latestTimestampCertificate;

			// With no timestamps at all, the signer certificate is returned only for this content
			// type. A null contentType throws here.
			if(contentType.Equals("1.2.840.113549.1.9.16.1.4"))
				return signerCertificate;

			return null;
		}

		/// <summary>
		/// returns a base64 encoded SHA1 hash of the latest timestamp certificate. If no such certificate 
		/// is available, an empty string will be returned.
		/// </summary>
		/// <returns></returns>
		public string getLatestTimestampCertificateHash()
		{
			X509Certificate latestTimestampCert=getLatestTimestampCertificate();
			if(latestTimestampCert==null)return "";
			try
			{
				// A hashing failure yields an empty string, just like a missing certificate.
				return Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(latestTimestampCert.GetRawCertData()));
			}
			catch(Exception ex)
			{
				return "";
			}
		}
		/// <summary>
		/// return an ArrayList of SignatureVerificationResult that contains results of 
		/// the verification of counter signatures embedded in this document.
		/// Counter signature is a signature that relates to the signature value of
		/// a signature (see ETSI TS 101 733, section 5.9)
		/// </summary>
		/// <returns></returns>
		public ArrayList getCounterSignatures()
		{
			return counterSignatures;
		}

		/// <summary>
		/// return an ArrayList of VerificationError objects. 
		/// These errors describe problems encountered during the verification of whole document. 
		/// It is recommended to call the getAllErrors() method inorder to return all error 
		/// messages encountered in verification--from lower layers
		/// </summary>
		/// <returns></returns>
		public ArrayList getErrors()
		{
			return errors;
		}

		/// <summary>
		/// return a CertificateVerificationResult that contains the results of the verification
		/// of the signer certificate. It is recommended to call getAllErrors in order to
		/// return all the errors generated in certificate verifcation as well.
		/// </summary>
		/// <returns></returns>
		public CertificateVerificationResult getSignerCertificateVerificationResult()
		{
			return signerCertificateVerificationResult;
		}

		/// <summary>
		/// set the CertificateVerificationResult of the signer certificate
		/// </summary>
		/// <param name="signerCertificateVerificationResult"></param>
		public void setSignerCertificateVerificationResult(CertificateVerificationResult signerCertificateVerificationResult)
		{
			this.signerCertificateVerificationResult=signerCertificateVerificationResult;
		}

		/// <summary>
		/// return the base 64 encoded version of the signature message digest
		/// </summary>
		/// <returns></returns>
		public string getMessageDigest()
		{
			return messageDigest;
		}

		public void setMessageDigest(string messageDigest)
		{
			this.messageDigest=messageDigest;
		}
		/// <summary>
		/// return the content type OID. Content type identifies the type of content in encapsulates.
		/// content type OID could be "id-data", "id-signedData", "id-encrypted"
		/// </summary>
		/// <returns></returns>
		public string getContentType()
		{
			return contentType;
		}
		public void setContentType(string contentType)
		{
			this.contentType=contentType;
		}

		/// <summary>
		/// return the signing time
		/// </summary>
		/// <returns></returns>
		public DateTime getSigningTime()
		{
			return signingTime;
		}

		public void setSigningTime(DateTime signingTime)
		{
			this.signingTime=signingTime;
		}

		/// <summary>
		/// return the signature value
		/// </summary>
		/// <returns></returns>
		public string getSignature()
		{
			return signature;
		}

		public void setSignature(string signature)
		{
			this.signature=signature;
		}

		/// <summary>
		/// return the length of the key used to generate the signature value. 
		/// </summary>
		/// <returns></returns>
		public int getKeyLength()
		{
			try 
			{
				// Reports the signature value's length in bits, so a 256-byte signature gives
				// 2048. Bad or null base64 gives 0.
				return Convert.FromBase64String(signature).Length*8;
			}
			catch(Exception ex)
			{
				return 0;
			}
		}

		/// <summary>
		/// return the digest algorithm used to generate the signature 
		/// </summary>
		/// <returns></returns>
		public string getDigestAlgorithm()
		{
			return digestAlgorithm;
		}
		public void setDigestAlgorithm(string digestAlgorithm)
		{
			this.digestAlgorithm=digestAlgorithm;
		}
		/// <summary>
		/// return the signature algorithm used to generate the signature
		/// </summary>
		/// <returns></returns>
		public string getSignatureAlgorithm()
		{
			return signatureAlgorithm;
		}
		public void setSignatureAlgorithm(string signatureAlgorithm)
		{
			this.signatureAlgorithm=signatureAlgorithm;
		}


		/// <summary>
		/// return the signature format
		/// </summary>
		/// <returns></returns>
		public string getSignatureFormat()
		{
			return signatureFormat;
		}

		public void setSignatureFormat(string signatureFormat)
		{
			this.signatureFormat=signatureFormat;
		}
		/// <summary>
		/// return the OID of the signature policy that was protect the signature
		/// if presents in the signature itself.
		/// </summary>
		/// <returns></returns>
		public string getSignaturePolicyOID()
		{
			return signaturePolicyOID;
		}
		public void setSignaturePolicyOID(string signaturePolicyOID)
		{
			this.signaturePolicyOID=signaturePolicyOID;
		}

		/// <summary>
		/// returns the SignaturePolicyIdentifier object that is protected by the signature
		/// </summary>
		/// <returns></returns>
		public SignaturePolicyIdentifier getSignaturePolicyIdentifier()
		{
			return signaturePolicyIdentifier;
		}
		public void setSignaturePolicyIdentifier(SignaturePolicyIdentifier signaturePolicyIdentifier)
		{
			this.signaturePolicyIdentifier=signaturePolicyIdentifier;
		}
		public string toXMLEncoded()
		{
			return toXMLEncoded("");
		}
		/// <summary>
		/// prefix is put in front of each line for indentation. Dates are written as milliseconds
		/// since 1970-01-01 UTC.
		/// </summary>
		public string toXMLEncoded(string prefix)
		{
			System.IO.MemoryStream ms=new System.IO.MemoryStream();
			System.IO.StreamWriter sw=new System.IO.StreamWriter(ms);
			CertificateVerificationResult builder;
			sw.WriteLine(prefix+"<signer-status>");
			sw.WriteLine(prefix+"	<status>"+status+"</status>");


			
			sw.WriteLine(prefix+"	"+"<signature-format>"+signatureFormat+"</signature-format>");
			sw.Write(prefix+"	"+"<signing-time>");
			// MinValue is written as 0, because the reader maps 0 back to MinValue.
			if(signingTime!=DateTime.MinValue)
                sw.Write((signingTime.ToUniversalTime().Ticks-(new DateTime(1970,1,1)).Ticks)/TimeSpan.TicksPerMillisecond);
			else
				sw.Write("0");
			// This tag is written without a newline, so the policy OID tag follows on the same
			// line.
			sw.Write("</signing-time>");
			sw.WriteLine(prefix+"	"+"<signature-policy-oid>"+signaturePolicyOID+"</signature-policy-oid>");
			if(getSignaturePolicyIdentifier()!=null)
			{
				sw.WriteLine(prefix+"	"+"<signature-policy-identifier>");
				sw.WriteLine(prefix+"	"+"	<identifier>"+getSignaturePolicyIdentifier().getSignaturePolicyOID()+"</identifier>");
				sw.WriteLine(prefix+"	"+"	<doc-digest-algorithm>"+getSignaturePolicyIdentifier().getHashAlgorithmOID()+"</doc-digest-algorithm>");
				sw.WriteLine(prefix+"	"+"	<doc-digest>"+getSignaturePolicyIdentifier().getHashValue()+"</doc-digest>");
				sw.WriteLine(prefix+"	"+"	<spuri>"+getSignaturePolicyIdentifier().getSpuri()+"</spuri>");
				sw.WriteLine(prefix+"	"+"	<sp-user-notice>"+getSignaturePolicyIdentifier().getSpUserNotice()+"</sp-user-notice>");
				sw.WriteLine("	</signature-policy-identifier>");
			}
			sw.WriteLine(prefix+"	"+"<message-digest>"+messageDigest+"</message-digest>");
			sw.WriteLine(prefix+"	"+"<content-type>"+contentType+"</content-type>");
			sw.WriteLine(prefix+"	"+"<digest-algorithm>"+digestAlgorithm+"</digest-algorithm>");
			sw.WriteLine(prefix+"	"+"<signature-algorithm>"+signatureAlgorithm+"</signature-algorithm>");
			sw.WriteLine(prefix+"	"+"<signature>"+signature+"</signature>");
			sw.WriteLine(prefix+"	"+"<timestamp-date>"+((timeStampDate==DateTime.MinValue) ? 0 : (timeStampDate.ToUniversalTime().Ticks-(new DateTime(1970,1,1)).Ticks)/TimeSpan.TicksPerMillisecond) +"</timestamp-date>");
			sw.WriteLine(prefix+"	"+"<validationdata-timestamp-date>"+((validationDataTimeStampDate==DateTime.MinValue) ? 0 : (validationDataTimeStampDate.ToUniversalTime().Ticks-(new DateTime(1970,1,1)).Ticks)/TimeSpan.TicksPerMillisecond) +"</validationdata-timestamp-date>");
			sw.WriteLine(prefix+"	"+"<archive-timestamp-date>"+((archiveTimeStampDate==DateTime.MinValue) ? 0 : (archiveTimeStampDate.ToUniversalTime().Ticks-(new DateTime(1970,1,1)).Ticks)/TimeSpan.TicksPerMillisecond) +"</archive-timestamp-date>");
			builder=new CertificateVerificationResult();
			sw.WriteLine(prefix+"	"+"<signer-certificate>"+builder.getCertEncoded(signerCertificate)+"</signer-certificate>");
			if(signerCertificateVerificationResult!=null)
			{
				// When no certificate result exists the block is left out, and the reader then
				// skips it.
				sw.Write(signerCertificateVerificationResult.toXMLEncoded("	"+prefix));
			}
			sw.WriteLine(prefix+"	<timestamps>");
			foreach (SignatureVerificationResult verResult in timeStamps) 
			{
				sw.Write(verResult.toXMLEncoded(prefix+"		"));
			}
			sw.WriteLine(prefix+"	</timestamps>");
			sw.WriteLine(prefix+"	<validationdata-timestamps>");
			foreach (SignatureVerificationResult verResult in validationDataTimeStamps) 
			{
				sw.Write(verResult.toXMLEncoded(prefix+"		"));
			}
			sw.WriteLine(prefix+"	</validationdata-timestamps>");
			sw.WriteLine(prefix+"	<archive-timestamps>");
			foreach (SignatureVerificationResult verResult in archiveTimeStamps) 
			{
				sw.Write(verResult.toXMLEncoded(prefix+"		"));
			}
			sw.WriteLine(prefix+"	</archive-timestamps>");
			sw.WriteLine(prefix+"	<counter-signatures>");
			foreach (SignatureVerificationResult verResult in counterSignatures) 
			{
				sw.Write(verResult.toXMLEncoded(prefix+"		"));
			}
			sw.WriteLine(prefix+"	</counter-signatures>");
			sw.WriteLine(prefix+"	<errors>");
			foreach (VerificationError error in errors) 
			{
				sw.Write(error.toXMLEncoded(prefix+"		"));
			}
			sw.WriteLine(prefix+"	</errors>");
			sw.WriteLine(prefix+"</signer-status>");
			sw.Flush();
			// The writer uses UTF-8 by default, so decoding as UTF-8 matches. The result may start
			// with a byte-order mark character.
			return Encoding.UTF8.GetString(ms.ToArray());
		}

		/// <summary>
		/// return an ArrayList of VerificationError objects. 
		/// These errors describe problems encountered during the verification of whole document. 
		/// Additionally, results of lower layers are parsed for problems detected along the verification process. 
		/// The location of problem can be determined by examining each error object
		/// </summary>
		/// <returns></returns>
		public ArrayList getAllErrors(string lang)
		{
			return getAllErrors("",lang);
		}
		/// <summary>
		/// return an ArrayList of VerificationError objects. 
		/// These errors describe problems encountered during the verification of whole document. 
		/// Additionally, results of lower layers are parsed for problems detected along the verification process. 
		/// The location of problem can be determined by examining each error object
		/// </summary>
		/// <returns></returns>
		public ArrayList getAllErrors(string prefix,string lang)
		{
			// Each own error is cloned before its path is set, so the stored errors are left
			// unchanged. Nested results get a longer path for their location.
			ArrayList errorList=new ArrayList();
			CertificateVerificationResult certVerResult=new CertificateVerificationResult();
			
			// The path names the signer by the CN of its certificate, so it reads like "prefix ->
			// signer(CN)".
			string newPrefix=prefix+" -> "+VerificationError.getLocalizedMsg("signer_info",lang)+"("+certVerResult.getCN(signerCertificate)+")";
			foreach (VerificationError error in errors) 
			{
				VerificationError newError=(VerificationError)error.clone();
				newError.setPath(newPrefix);
				errorList.Add(newError);
			}
			if(signerCertificateVerificationResult!=null)
			{
				errorList.AddRange(signerCertificateVerificationResult.getAllErrors(newPrefix,lang));
			}
			foreach (SignatureVerificationResult verResult in timeStamps) 
			{
				errorList.AddRange(verResult.getAllErrors(newPrefix+" -> "+VerificationError.getLocalizedMsg("timestamp",lang),lang));
			}
			foreach (SignatureVerificationResult verResult in validationDataTimeStamps) 
			{
				errorList.AddRange(verResult.getAllErrors(newPrefix+" -> "+VerificationError.getLocalizedMsg("validationdata_timestamp",lang),lang));
			}
			foreach (SignatureVerificationResult verResult in archiveTimeStamps) 
			{
				errorList.AddRange(verResult.getAllErrors(newPrefix+" -> "+VerificationError.getLocalizedMsg("archive_timestamp",lang),lang));
			}
			foreach (SignatureVerificationResult verResult in counterSignatures) 
			{
				errorList.AddRange(verResult.getAllErrors(newPrefix+" -> "+VerificationError.getLocalizedMsg("counter_signature",lang),lang));
			}
			return errorList;

		}


	}
}
