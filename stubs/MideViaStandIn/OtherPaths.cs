// Part of the MideVia stand-in server: the mobile-signature paths (the operator and the phone are a
// device: a stand-in phone per number holds a key and a certificate issued by the stand-in CA and
// signs what it is sent), archive, conversion (the renderer is a stand-in: a PDF that names each
// file and shows the text of text files) and formal documents (kept by reference).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace MideViaStandIn
{
    public partial class Server
    {
        private static readonly string[] MobileAlgorithms = { "SHA-1", "SHA-256" };
        private readonly Dictionary<string, Tuple<AsymmetricKeyParameter, X509Certificate>> phones = new Dictionary<string, Tuple<AsymmetricKeyParameter, X509Certificate>>();
        private readonly Dictionary<string, string> mobileCertificates = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> archive = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Dictionary<string, string>> documents = new Dictionary<string, Dictionary<string, string>>();

        private Tuple<AsymmetricKeyParameter, X509Certificate> Phone(string number)
        {
            lock (phones)
            {
                if (!phones.ContainsKey(number))
                {
                    AsymmetricCipherKeyPair key = Pki.NewKeyPair();
                    phones[number] = Tuple.Create(key.Private, Pki.Issue("CN=Mobile " + Regex.Replace(number, @"[,+=""\\<>;]", @"\$0") + ", O=MideVia Stand-in, C=TR", key.Public, DateTime.UtcNow.AddYears(2)));
                }
                return phones[number];
            }
        }

        private string MobileSign(Request r)
        {
            string algorithm = r.Get("algorithm") == "" ? "SHA-256" : r.Get("algorithm");
            if (!MobileAlgorithms.Contains(algorithm))
                return Fail("20", "The phone does not support " + algorithm);
            Tuple<AsymmetricKeyParameter, X509Certificate> phone = Phone(r.Get("phoneNumber"));
            ISigner signer = SignerUtilities.GetSigner(algorithm.Replace("-", "") + "withRSA");
            signer.Init(true, phone.Item1);
            byte[] data = System.Convert.FromBase64String(r.Get("dataToBeSigned"));
            signer.BlockUpdate(data, 0, data.Length);
            return Ok(Tag("signature", System.Convert.ToBase64String(signer.GenerateSignature())),
                Tag("certificate", System.Convert.ToBase64String(phone.Item2.GetEncoded())));
        }

        private string QueryMobileCertificate(Request r)
        {
            X509Certificate certificate = Phone(r.Get("phoneNumber")).Item2;
            return Ok(Tag("subject", certificate.SubjectDN.ToString()), Tag("certificate-base64", System.Convert.ToBase64String(certificate.GetEncoded())),
                "<supported-algorithms>\n" + string.Concat(MobileAlgorithms.Select(a => Tag("supported-algorithm", a))) + "</supported-algorithms>\n");
        }

        /// <summary>The certificate registered for the phone.</summary>
        private string GetMobileCertificate(Request r)
        {
            string certificate;
            lock (mobileCertificates)
            {
                if (!mobileCertificates.TryGetValue(r.Get("phoneNumber"), out certificate))
                    return Fail("21", "No certificate is registered for this phone");
            }
            return Ok(Tag("subject", new X509CertificateParser().ReadCertificate(System.Convert.FromBase64String(certificate)).SubjectDN.ToString()),
                Tag("certificate-base64", certificate));
        }

        private string AddMobileCertificate(Request r)
        {
            if (Certificate(r) == null)
                return Fail("22", "Not a certificate");
            lock (mobileCertificates) mobileCertificates[r.Get("phoneNumber")] = r.Get("certificate");
            return Ok(Tag("certificate", r.Get("certificate")));
        }

        private string Archive(Request r)
        {
            lock (archive) archive[r.Get("path")] = r.File("file0");
            return Ok();
        }

        private string GetArchive(Request r)
        {
            byte[] file;
            lock (archive)
            {
                if (!archive.TryGetValue(r.Get("path"), out file))
                    return Fail("30", "Nothing is archived under this path");
            }
            return Ok(Tag("file-content", System.Convert.ToBase64String(file)));
        }

        /// <summary>Options: 0 PDF, 1 SWF (refused: the stand-in renders PDF only), +2 raw bytes instead of base64.</summary>
        private byte[] ConvertFiles(Request r)
        {
            int options = r.Options;
            List<string> names = r.Files.Keys.Where(k => k.StartsWith("file")).OrderBy(k => int.Parse(k.Substring(4))).ToList();
            if ((options & 1) != 0 || names.Count == 0)
                return Encoding.UTF8.GetBytes(Fail("40", (options & 1) != 0 ? "SWF conversion is not supported" : "No file to convert"));
            MemoryStream pdf = new MemoryStream();
            Document document = new Document();
            PdfWriter.GetInstance(document, pdf);
            document.Open();
            foreach (string name in names)
            {
                document.Add(new Paragraph(r.FileNames[name]));
                byte[] data = r.Files[name];
                if (!data.Contains((byte)0))
                    document.Add(new Paragraph(Encoding.UTF8.GetString(data)));
            }
            document.Close();
            byte[] output = pdf.ToArray();
            byte[] head = Encoding.UTF8.GetBytes(Ok() + "<converted-data>\n");
            byte[] body = (options & 2) != 0 ? output : Encoding.UTF8.GetBytes(System.Convert.ToBase64String(output) + "\n");
            return head.Concat(body).ToArray();
        }

        /// <summary>Adds a document under its reference, or replaces the one under an earlier reference.</summary>
        private string Document(Request r, string earlier)
        {
            string reference = r.Get("documentReference");
            lock (documents)
            {
                if (earlier != null && !documents.ContainsKey(earlier))
                    return Fail("50", "No document has the reference " + earlier);
                if (documents.ContainsKey(reference) && reference != earlier)
                    return Fail("51", "The reference " + reference + " is taken");
                if (earlier != null) documents.Remove(earlier);
                documents[reference] = new Dictionary<string, string>(r.Fields);
            }
            return Ok();
        }

        private string RemoveDocument(Request r)
        {
            lock (documents)
            {
                if (!documents.Remove(r.Get("documentReference")))
                    return Fail("50", "No document has the reference " + r.Get("documentReference"));
            }
            return Ok();
        }
    }
}
