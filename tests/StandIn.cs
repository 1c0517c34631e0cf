using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DorlaRex.Api;
using DorlaRex.Pkcs11;
using MideViaStandIn;

namespace Security.Tests
{
    /// <summary>The MideVia stand-in, started once on a free 127.0.0.1 port.</summary>
    public static class StandIn
    {
        public const string User = "tester";
        public const string Password = "se&cr+t%20";
        /// <summary>
        /// Static field initialization runs Start once, the first time StandIn is touched, so every
        /// test shares one running server.
        /// </summary>
        public static readonly Server Server = Start();

        private static Server Start()
        {
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server server = new Server(port, User, Password, Path.Combine(TestToken.RepoRoot, "stubs", "MideViaStandIn", "pki"));
            server.Start();
            return server;
        }

        public static MideViaClientAPI Client(bool login = true)
        {
            MideViaClientAPI client = new MideViaClientAPI();
            client.MideViaUrl = Server.Url;
            client.DebugMode = false;
            // Passing login false gives a client that has its URL set but no session, for tests of
            // unauthenticated calls.
            if (login) client.login(User, Password);
            return client;
        }
    }

    /// <summary>A logged-in session on the shared SoftHSM token, ended on Dispose.</summary>
    public class TokenSession : IDisposable
    {
        public readonly Pkcs11Shell Shell = new Pkcs11Shell();
        public readonly Certificate Certificate;

        public TokenSession()
        {
            // The configuration must be set before addModule, which loads the driver that reads
            // it.
            TestToken.Shared.Use();
            Shell.addModule(TestToken.Driver);
            // Uses the first certificate the token lists; the shared token holds a single one.
            Certificate = (Certificate)Shell.getCertificates()[0];
            Shell.login(Certificate, TestToken.Pin, false, true);
        }

        public string CertificateBase64
        {
            get { return Convert.ToBase64String(Certificate.X509Certificate.GetRawCertData()); }
        }

        /// <summary>Signs the base64 DigestInfo that getDataToSign(true) gives.</summary>
        public string Sign(string dataToSign)
        {
            // Base64 in and out: the input is decoded to raw DigestInfo bytes, signed on the
            // token, and the signature is encoded back to base64.
            return Convert.ToBase64String(Shell.sign(Certificate, Convert.FromBase64String(dataToSign)));
        }

        /// <summary>
        /// Virtual so that derived sessions can add their own cleanup; they still need this base
        /// call to unload the shell.
        /// </summary>
        public virtual void Dispose()
        {
            Shell.deinitialize();
        }
    }
}
