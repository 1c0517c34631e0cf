// DorlaRex example: signs a file with CmsSigner on a PKCS#11 token through the MideVia server.
// Usage: DorlaRex.Example.exe <mideViaUrl> <user> <password> <pkcs11 driver> <pin> <file>
using System;
using System.IO;
using DorlaRex.Api;
using DorlaRex.Cms;
using DorlaRex.Pkcs11;
using SignatureVerificationResult = DorlaRex.Domain.Verification.SignatureVerificationResult;

namespace DorlaRex.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count exits with code 2, and a refused login exits with code 1.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: DorlaRex.Example.exe <mideViaUrl> <user> <password> <pkcs11 driver> <pin> <file>");
                return 2;
            }
            MideViaClientAPI client = new MideViaClientAPI();
            client.MideViaUrl = args[0];
            if (!client.login(args[1], args[2]))
            {
                Console.Error.WriteLine("login refused");
                return 1;
            }

            Pkcs11Shell shell = new Pkcs11Shell();
            shell.addModule(args[3]);
            // The first certificate the token shows is used, and login must come before sign.
            Certificate certificate = (Certificate)shell.getCertificates()[0];
            shell.login(certificate, args[4], false, true);

            CmsSigner signer = new CmsSigner(client);
            // The certificate is passed in as Base64 of its raw certificate bytes.
            signer.setSignatureParams(Convert.ToBase64String(certificate.X509Certificate.GetRawCertData()),
                MideViaClientAPI.DIGEST_SHA2, MideViaClientAPI.ENCRYPTION_RSA);
            signer.setEncapsulatedContentAlt(File.ReadAllBytes(args[5]));
            // getDataToSign returns Base64. The decoded bytes are signed on the token, and the
            // signature goes back to the signer as Base64.
            byte[] dataToSign = Convert.FromBase64String(signer.getDataToSign(true));
            string signature = Convert.ToBase64String(shell.sign(certificate, dataToSign));

            SignatureVerificationResult result;
            using (FileStream output = File.Create(args[5] + ".p7s"))
            {
                // sign writes the signed data into the .p7s stream and returns the verification
                // result for it.
                result = signer.sign(signature, output);
            }
            // The driver and the server session are released only after the output file is closed.
            shell.deinitialize();
            client.logout();

            Console.WriteLine("signature written to " + args[5] + ".p7s");
            Console.WriteLine(result.debug("en"));
            // The exit code is 0 only for a VALID result, and 1 otherwise.
            return result.getStatus() == SignatureVerificationResult.VALID ? 0 : 1;
        }
    }
}
