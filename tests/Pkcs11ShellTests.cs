/*
 * Exercises the PKCS#11 wrapper directly against the shared SoftHSM test token: each test gets a
 * fresh shell with the test driver loaded, and Dispose unloads it again. The tests cover
 * certificate listing, the DorlaRex error codes for a missing driver, a bad token configuration, a
 * wrong PIN and a null certificate, and signing that the certificate's RSA public key verifies.
 * They also check that the shell can be reused after deinitialize.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorlaRex;
using DorlaRex.Pkcs11;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sharing the "token" xUnit collection with TesterTests keeps these tests from running in
    /// parallel with that class, which matters because both set the process-wide SOFTHSM2_CONF
    /// variable.
    /// </summary>
    [Collection("token")]
    public class Pkcs11ShellTests : IDisposable
    {
        private readonly Pkcs11Shell shell = new Pkcs11Shell();

        public Pkcs11ShellTests()
        {
            // Use must come before addModule, because the driver reads SOFTHSM2_CONF when it
            // loads; a previous test may have pointed it at a different token.
            TestToken.Shared.Use();
            shell.addModule(TestToken.Driver);
        }

        public void Dispose()
        {
            shell.deinitialize();
        }

        /// <summary>
        /// Builds the bytes handed to sign: the fixed 19-byte prefix followed by the 32-byte
        /// SHA-256 hash of data, 51 bytes in all. The signing test checks the result with
        /// VerifyData using SHA-256 and PKCS#1 padding, so a signature over these bytes must verify
        /// that way.
        /// </summary>
        public static byte[] DigestInfo(byte[] data)
        {
            byte[] prefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            byte[] hash = SHA256.Create().ComputeHash(data);
            byte[] info = new byte[prefix.Length + hash.Length];
            prefix.CopyTo(info, 0);
            hash.CopyTo(info, prefix.Length);
            return info;
        }

        [Fact]
        public void GetCertificates_ReturnsTheTokenCertificate()
        {
            Certificate certificate = (Certificate)Assert.Single(shell.getCertificates());
            Assert.Contains("Token User", certificate.X509Certificate.Subject);
            // Both accessors must expose the same single certificate.
            Assert.Equal(certificate.X509Certificate, ((Certificate)Assert.Single(shell.getCertificatesAsArray())).X509Certificate);
        }

        [Fact]
        public void AddModule_MissingFileGivesPkcs11_01_DriverThatCannotStartPkcs11_00()
        {
            DorlaRexException e = Assert.Throws<DorlaRexException>(() => shell.addModule("/nonexistent/libnone.so"));
            Assert.Equal("pkcs11-01", e.getErrorCode());

            // The shell is unloaded first so that the next addModule loads the driver again and
            // reads the broken configuration path set on the following line.
            shell.deinitialize();
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", "/nonexistent/softhsm2.conf");
            try
            {
                Assert.Equal("pkcs11-00", Assert.Throws<DorlaRexException>(() => new Pkcs11Shell().addModule(TestToken.Driver)).getErrorCode());
            }
            finally
            {
                // Restores the shared token's configuration even when the assertion fails, so
                // later tests load a working token.
                TestToken.Shared.Use();
            }
        }

        [Fact]
        public void LoginAndSign_GiveSignatureThatThePublicKeyVerifies_AlsoOnRepeatedLogin()
        {
            Certificate certificate = (Certificate)shell.getCertificates()[0];
            byte[] data = System.Text.Encoding.UTF8.GetBytes("sample");
            shell.login(certificate, TestToken.Pin, false, false);
            // The second login with the same certificate must not throw.
            shell.login(certificate, TestToken.Pin, false, false);

            byte[] signature = shell.sign(certificate, DigestInfo(data));

            RSA key = (RSA)new X509Certificate2(certificate.X509Certificate).PublicKey.Key;
            Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void Login_Errors_WrongPinGivesPkcs11_04_NullCertificatePkcs11_02()
        {
            Certificate certificate = (Certificate)shell.getCertificates()[0];
            // A wrong PIN and a null certificate are reported with different codes.
            Assert.Equal("pkcs11-04", Assert.Throws<DorlaRexException>(() => shell.login(certificate, "000000", false, false)).getErrorCode());
            Assert.Equal("pkcs11-02", Assert.Throws<DorlaRexException>(() => shell.login(null, TestToken.Pin, false, false)).getErrorCode());
        }

        [Fact]
        public void Deinitialize_EndsSessionsAndModules_AndTheDriverCanBeAddedAgain()
        {
            Certificate certificate = (Certificate)shell.getCertificates()[0];
            shell.login(certificate, TestToken.Pin, false, true);
            shell.deinitialize();

            // After deinitialize the shell lists no certificates, and signing with a certificate
            // obtained earlier fails with pkcs11-30 rather than reaching the token.
            Assert.Empty(shell.getCertificates());
            Assert.Equal("pkcs11-30", Assert.Throws<DorlaRexException>(() => shell.sign(certificate, DigestInfo(new byte[1]))).getErrorCode());

            // The same driver path can be loaded again into the same shell instance.
            shell.addModule(TestToken.Driver);
            Assert.Single(shell.getCertificates());
        }
    }
}
