using System.Collections.Generic;
using System.Linq;

namespace DorlaRex.Lib.Kamusm
{
    /// <summary>
    /// The validation data of a PDF's document security store (/DSS): certificates, OCSP responses
    /// and CRLs, each kept once in the order first registered.
    /// </summary>
    public class PdfDocumentSecurityStore
    {
        private readonly List<byte[]> certificates = new List<byte[]>();
        private readonly List<byte[]> ocspResponses = new List<byte[]>();
        private readonly List<byte[]> crls = new List<byte[]>();

        public IList<byte[]> getCertificates()
        {
            return certificates;
        }

        public IList<byte[]> getOcspResponses()
        {
            return ocspResponses;
        }

        public IList<byte[]> getCrls()
        {
            return crls;
        }

        /// <summary>Returns the key of the certificate: its index in the store.</summary>
        public int registerCertificate(byte[] certificate)
        {
            return register(certificates, certificate);
        }

        public int registerOcspResp(byte[] ocspResponse)
        {
            return register(ocspResponses, ocspResponse);
        }

        public int registerCrl(byte[] crl)
        {
            return register(crls, crl);
        }

        private static int register(List<byte[]> list, byte[] data)
        {
            int index = list.FindIndex(d => d.SequenceEqual(data));
            if (index < 0)
            {
                list.Add(data);
                index = list.Count - 1;
            }
            return index;
        }
    }
}
