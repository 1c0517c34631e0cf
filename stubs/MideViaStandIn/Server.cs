// Stand-in for the MideVia signing server, which cannot be had here: an HTTP server on 127.0.0.1
// that answers the paths DorlaRex's MideViaClientAPI calls (../shared/mideVia-contract.md) and does
// the real signing, verification, timestamp and revocation work with BouncyCastle and its own test
// PKI (TestPki). Answers are built with DorlaRex's own result classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using iTextSharp.text.pdf;
using DorlaRex.Domain.Verification;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace MideViaStandIn
{
    public partial class Server
    {
        private const string Cookie = "MVSESSION";
        private readonly HttpListener listener = new HttpListener();
        private readonly string user;
        private readonly string password;
        private readonly Dictionary<string, Dictionary<string, DateTime>> sessions = new Dictionary<string, Dictionary<string, DateTime>>();
        private readonly Dictionary<string, Func<Request, string>> routes;

        public TestPki Pki { get; private set; }
        public CmsService Cms { get; private set; }
        public string Url { get; private set; }

        public Server(int port, string user, string password, string pkiFolder)
        {
            this.user = user;
            this.password = password;
            Pki = new TestPki(pkiFolder);
            Cms = new CmsService(Pki);
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            routes = new Dictionary<string, Func<Request, string>>
            {
                { "/api/requestFingerPrint.htm", FingerPrint },
                { "/api/requestSignature.htm", Signature },
                { "/api/verifySignature2.htm", VerifySignature },
                { "/api/verifyCertificate.htm", VerifyCertificate },
                { "/api/verifyPAdESSignature.htm", VerifyPades },
                { "/api/requestSignedAttributes.htm", SignedAttributes },
                { "/api/queryOCSP.htm", r => Ok(Tag("response-data", Convert.ToBase64String(Pki.Ocsp(Certificate(r)).GetEncoded()))) },
                { "/api/queryCRL.htm", Crl },
                { "/api/requestTimestamp.htm", r => Ok(Tag("timestamp", Convert.ToBase64String(Pki.Timestamp(r.File("content") ?? r.File("signature")).GetEncoded()))) },
                { "/api/verifyTimestamp.htm", VerifyTimestamp },
                { "/api/attachSignature.htm", Attach },
                { "/api/transformSignature.htm", Transform },
                { "/bssp/mobileSign.htm", MobileSign },
                { "/bssp/queryMobileSignCertificateRef.htm", QueryMobileCertificate },
                { "/user/getMobileSignCertificate.htm", GetMobileCertificate },
                { "/user/addMobileSignCertificate.htm", AddMobileCertificate },
                { "/adminapi/archiveSignature.htm", Archive },
                { "/adminapi/getArchive.htm", GetArchive },
                { "/exchangeapi/addDocument.htm", r => Document(r, null) },
                { "/exchangeapi/modifyDocument.htm", r => Document(r, r.Get("_documentReference")) },
                { "/exchangeapi/removeDocument.htm", RemoveDocument },
            };
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            string answer = null;
            byte[] conversion = null;
            try
            {
                Request request = new Request(context.Request);
                Cookie cookie = context.Request.Cookies[Cookie];
                string session = cookie == null ? null : cookie.Value;
                lock (sessions)
                {
                    request.SigningTimes = session != null && sessions.ContainsKey(session) ? sessions[session] : null;
                }
                string path = context.Request.Url.AbsolutePath;
                if (path == "/aa/login.htm" && request.Get("action") == "check")
                {
                    answer = request.SigningTimes != null ? Status("0", "Session is active") : Status("1", "No session");
                }
                else if (path == "/aa/login.htm")
                {
                    if (request.Get("username") == user && request.Get("password") == password)
                    {
                        string id = Guid.NewGuid().ToString("N");
                        lock (sessions) sessions[id] = new Dictionary<string, DateTime>();
                        context.Response.Headers.Add("Set-Cookie", Cookie + "=" + id + "; Path=/");
                        answer = Status("0", "Logged in");
                    }
                    else
                    {
                        answer = Status("2", "Wrong user name or password");
                    }
                }
                else if (path == "/aa/logout.htm")
                {
                    if (session != null) lock (sessions) sessions.Remove(session);
                    answer = Status("0", "Logged out");
                }
                else if (request.SigningTimes == null)
                {
                    answer = Fail("3", "Not logged in");
                }
                else if (path == "/conversion/convertFiles.htm")
                {
                    conversion = ConvertFiles(request);
                }
                else if (routes.ContainsKey(path))
                {
                    answer = routes[path](request);
                }
                else
                {
                    answer = Fail("4", "Unknown path " + path);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                conversion = null;
                answer = Fail("99", e.GetType().Name + ": " + e.Message.Replace("<", "(").Replace(">", ")"));
            }
            // A conversion answers one tag a line, then its output as it is.
            byte[] bytes = conversion != null ? conversion : Encoding.UTF8.GetBytes("<response>\n" + answer + "</response>\n");
            context.Response.ContentType = "text/xml; charset=UTF-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static string Tag(string name, string value)
        {
            return "<" + name + ">" + value + "</" + name + ">\n";
        }

        private static string Status(string code, string message)
        {
            return Tag("status-code", code) + Tag("status-message", message);
        }

        public static string Ok(params string[] parts)
        {
            return Tag("result", "true") + Status("0", "OK") + string.Concat(parts);
        }

        public static string Fail(string code, string message)
        {
            return Tag("result", "false") + Status(code, message);
        }

        private static X509Certificate Certificate(Request r)
        {
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(r.Get("certificate")));
        }

        private static DateTime Date(string millis)
        {
            long value = string.IsNullOrEmpty(millis) ? 0 : long.Parse(millis);
            return value == 0 ? DateTime.UtcNow : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(value);
        }

        private Asn1Set Attributes(Request r, out X509Certificate certificate, out byte[] digest)
        {
            certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(r.Get("signingCertificate")));
            digest = Convert.FromBase64String(r.Get("messageDigest"));
            string key = r.Get("messageDigest");
            DateTime signingTime;
            lock (r.SigningTimes)
            {
                if (r.Get("signingTime") != "0" && r.Get("signingTime") != "")
                    signingTime = Date(r.Get("signingTime"));
                else if (!r.SigningTimes.TryGetValue(key, out signingTime))
                    signingTime = DateTime.UtcNow;
                r.SigningTimes[key] = signingTime;
            }
            return Cms.SignedAttributes(r.Fields, digest, certificate, signingTime, (r.Options & 2) != 0);
        }

        private string FingerPrint(Request r)
        {
            X509Certificate certificate;
            byte[] digest;
            Asn1Set attributes = Attributes(r, out certificate, out digest);
            string digestOid = r.Get("digestAlgorithm");
            byte[] hash = CmsService.Hash(digestOid, attributes.GetEncoded(Asn1Encodable.Der));
            byte[] dataToSign = (r.Options & 32) != 0
                ? new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(digestOid), DerNull.Instance), hash).GetDerEncoded()
                : hash;
            return Ok(Tag("fingerprint", BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant()),
                Tag("data-to-sign", Convert.ToBase64String(dataToSign)));
        }

        private string Signature(Request r)
        {
            X509Certificate certificate;
            byte[] digest;
            Asn1Set attributes = Attributes(r, out certificate, out digest);
            int options = r.Options;
            byte[] signature = Convert.FromBase64String(r.Get("signature"));
            string signatureAlgorithm = r.Get("signatureAlgorithm") == "" ? "1.2.840.113549.1.1.1" : r.Get("signatureAlgorithm");
            List<Asn1Encodable> unsigned = new List<Asn1Encodable>();
            if ((options & 4) != 0)
            {
                unsigned.Add(Cms.SignatureTimestampAttribute(signature));
            }
            SignerInfo signer = CmsService.WithUnsigned(new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(certificate.IssuerDN, certificate.SerialNumber)),
                new AlgorithmIdentifier(new DerObjectIdentifier(r.Get("digestAlgorithm")), DerNull.Instance), attributes,
                new AlgorithmIdentifier(new DerObjectIdentifier(signatureAlgorithm), DerNull.Instance), new DerOctetString(signature), null), unsigned);

            bool multiple = (options & 3) != 0;
            byte[] existing = multiple ? r.File("encapsulatedContent") ?? r.File("externalContent") : null;
            bool detached = r.Get("detachedSignature") == "True" || (options & 16) != 0;
            byte[] content = multiple || detached ? null : r.File("encapsulatedContent");
            byte[] cms = Cms.BuildSignedData(signer, certificate, content, existing,
                (options & 2) != 0 ? CmsService.ParsePath(r.Get("serialSignerPath")) : null, (options & 8) != 0);
            SignatureVerificationResult verification = Cms.Verify(cms, null, (options & 2) != 0 ? null : digest);
            return Ok(Tag("cms-signed-data", Convert.ToBase64String(cms)), verification.toXMLEncoded());
        }

        private string VerifySignature(Request r)
        {
            string hash = r.Get("contentHash");
            SignatureVerificationResult result = Cms.Verify(r.File("signature"), r.File("content"), hash == "" ? null : Convert.FromBase64String(hash));
            if (r.Get("signaturePath") != "" && result.getSigners().Count > 0)
            {
                int[] path = CmsService.ParsePath(r.Get("signaturePath"));
                SignerStatus signer = (SignerStatus)result.getSigners()[path[0]];
                for (int i = 1; i < path.Length; i++)
                    signer = (SignerStatus)((SignatureVerificationResult)signer.getCounterSignatures()[path[i]]).getSigners()[0];
                result.setSigners(new System.Collections.ArrayList { signer });
            }
            return Ok(result.toXMLEncoded());
        }

        /// <summary>
        /// One result per signature field of a PDF, keyed by signature-field-name: a CAdES signature
        /// verified over its byte range, a document timestamp as a timestamp over its byte range.
        /// </summary>
        private string VerifyPades(Request r)
        {
            byte[] pdf = r.File("signature");
            AcroFields fields = new PdfReader(pdf).AcroFields;
            StringBuilder results = new StringBuilder("<signature-verification-results>\n");
            foreach (string name in fields.GetSignatureNames())
            {
                if (r.Get("signatureName") != "" && r.Get("signatureName") != name) continue;
                PdfDictionary signature = fields.GetSignatureDictionary(name);
                byte[] contents = signature.GetAsString(PdfName.Contents).GetOriginalBytes();
                PdfArray range = signature.GetAsArray(PdfName.Byterange);
                MemoryStream signed = new MemoryStream();
                for (int i = 0; i < range.Size; i += 2)
                    signed.Write(pdf, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
                bool timestamp = "ETSI.RFC3161".Equals(PdfName.DecodeName(signature.GetAsName(PdfName.Subfilter).ToString()));
                SignatureVerificationResult result = timestamp ? Cms.VerifyTimestampToken(contents, signed.ToArray()) : Cms.Verify(contents, signed.ToArray(), null);
                string xml = result.toXMLEncoded();
                results.Append(xml.Insert(xml.IndexOf('\n') + 1, Tag("signature-field-name", name)));
            }
            return Ok(results.Append("</signature-verification-results>\n").ToString());
        }

        private string VerifyCertificate(Request r)
        {
            return Ok(Pki.Verify(Certificate(r), Date(r.Get("verificationDate"))).toXMLEncoded());
        }

        private string SignedAttributes(Request r)
        {
            Dictionary<string, string> values = CmsService.ReadAttributes(CmsService.SignerAt(r.File("signature"), r.Get("signerInfoPath")));
            return Ok(string.Concat(values.Select(v => Tag(v.Key, v.Value))));
        }

        private string Crl(Request r)
        {
            if (!Certificate(r).IssuerDN.Equivalent(Pki.CaCertificate.SubjectDN) && !Certificate(r).SubjectDN.Equivalent(Pki.CaCertificate.SubjectDN))
                return Fail("10", "The certificate is not issued by this CA");
            return Ok(Tag("response-data", Convert.ToBase64String(Pki.Crl().GetEncoded())));
        }

        private string VerifyTimestamp(Request r)
        {
            TimeStampToken token = new TimeStampToken(new CmsSignedData(r.File("timestamp")));
            SignatureVerificationResult verification = Cms.VerifyTimestampToken(r.File("timestamp"), r.File("content"));
            SignerStatus signer = (SignerStatus)verification.getSigners()[0];
            bool valid = verification.getStatus() == SignatureVerificationResult.VALID;
            return Ok(Tag("valid", valid ? "true" : "false"),
                Tag("verification-error", valid ? "" : string.Join("; ", signer.getErrors().Cast<VerificationError>().Select(e => e.getErrorMessage()))),
                Tag("timestamp-certificate", Convert.ToBase64String(signer.getSignerCertificate().GetRawCertData())),
                Tag("tsa-name", signer.getSignerCertificate().Subject),
                Tag("gen-time", CmsService.Millis(token.TimeStampInfo.GenTime).ToString()),
                Tag("message-imprint-algorithm", token.TimeStampInfo.MessageImprintAlgOid),
                Tag("serial-number", token.TimeStampInfo.SerialNumber.ToString()));
        }

        private string Attach(Request r)
        {
            SignedData old = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(r.Get("signature")))).Content);
            byte[] cms = CmsService.Assemble(old.DigestAlgorithms.Cast<Asn1Encodable>(), new ContentInfo(CmsObjectIdentifiers.Data, new DerOctetString(r.File("content"))),
                old.Certificates.Cast<Asn1Encodable>(), old.CRLs == null ? new Asn1Encodable[0] : old.CRLs.Cast<Asn1Encodable>(), old.SignerInfos.Cast<Asn1Encodable>().Select(SignerInfo.GetInstance));
            return Ok(Tag("cms-signed-data", Convert.ToBase64String(cms)));
        }

        /// <summary>Brings the signer at signerInfoPath, or every top-level signer when it is empty, to the format of "options".</summary>
        private string Transform(Request r)
        {
            SignedData old = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(r.File("signature"))).Content);
            List<SignerInfo> signers = old.SignerInfos.Cast<Asn1Encodable>().Select(SignerInfo.GetInstance).ToList();
            Func<SignerInfo, SignerInfo> extend = signer => Cms.Extend(signer, r.Options, old, r.File("externalContent"));
            if (r.Get("signerInfoPath") == "")
            {
                signers = signers.Select(extend).ToList();
            }
            else
            {
                int[] path = CmsService.ParsePath(r.Get("signerInfoPath"));
                signers[path[0]] = CmsService.AtPath(signers[path[0]], path, 1, extend);
            }
            byte[] cms = CmsService.Assemble(old.DigestAlgorithms.Cast<Asn1Encodable>(), old.EncapContentInfo, old.Certificates.Cast<Asn1Encodable>(),
                old.CRLs == null ? new Asn1Encodable[0] : old.CRLs.Cast<Asn1Encodable>(), signers);
            return Ok(Tag("cms-signed-data", Convert.ToBase64String(cms)), Cms.Verify(cms, r.File("externalContent"), null).toXMLEncoded());
        }
    }

    /// <summary>The fields of a form or multipart request: text values, and file parts as bytes.</summary>
    public class Request
    {
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, string> FileNames = new Dictionary<string, string>();
        public Dictionary<string, DateTime> SigningTimes;

        public Request(HttpListenerRequest request)
        {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            byte[] data = body.ToArray();
            string type = request.ContentType ?? "";
            if (type.StartsWith("multipart/form-data"))
            {
                ParseMultipart(data, Encoding.ASCII.GetBytes("--" + type.Substring(type.IndexOf("boundary=") + 9)));
            }
            else
            {
                foreach (string pair in Encoding.UTF8.GetString(data).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) Fields[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
        }

        public int Options
        {
            get { return Get("options") == "" ? 0 : int.Parse(Get("options")); }
        }

        public string Get(string name)
        {
            return Fields.ContainsKey(name) ? Fields[name] : "";
        }

        public byte[] File(string name)
        {
            return Files.ContainsKey(name) ? Files[name] : null;
        }

        private void ParseMultipart(byte[] data, byte[] boundary)
        {
            int start = IndexOf(data, boundary, 0);
            while (start >= 0)
            {
                int headerStart = start + boundary.Length + 2;
                int next = IndexOf(data, boundary, headerStart);
                if (next < 0) break;
                int headerEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
                string headers = Encoding.UTF8.GetString(data, headerStart, headerEnd - headerStart);
                int valueStart = headerEnd + 4;
                byte[] value = new byte[next - 2 - valueStart];
                Array.Copy(data, valueStart, value, 0, value.Length);
                int nameStart = headers.IndexOf("name=\"") + 6;
                string name = headers.Substring(nameStart, headers.IndexOf('"', nameStart) - nameStart);
                if (headers.Contains("filename="))
                {
                    int fileNameStart = headers.IndexOf("filename=\"") + 10;
                    FileNames[name] = headers.Substring(fileNameStart, headers.IndexOf('"', fileNameStart) - fileNameStart);
                    Files[name] = value;
                }
                else Fields[name] = Encoding.UTF8.GetString(value);
                start = next;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
