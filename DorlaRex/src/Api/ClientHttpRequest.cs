/*
 * Builds a multipart/form-data POST body and writes each part straight into the request stream of
 * an HttpWebRequest as it is added. A constructor or setParams creates the request with a random
 * boundary, setCookie and setProxy adjust it, setParameter calls stream the fields and files, and
 * post writes the closing boundary, closes the stream and returns the response stream. The request
 * stream opens on the first write, so cookies, proxy and timeouts must be set before the first
 * setParameter call.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DorlaRex.Api
{
    public class ClientHttpRequest
    {
        private HttpWebRequest webrequest;
        /// <summary>
        /// Stays null until connect opens the request stream; every write goes through it after
        /// that.
        /// </summary>
        private Stream os = null;
        private Uri url;

        private static Random random = new Random();
        /// <summary>
        /// Fixed once per instance, so the Content-Type header and every part delimiter use the
        /// same boundary.
        /// </summary>
        private string boundary = "---------------------------" + randomString() + randomString() + randomString();
        /// <summary>
        /// Opens the request stream only once; later calls reuse it.
        /// </summary>
        protected void connect()
        {
            if (os == null)
            {
                os = webrequest.GetRequestStream();
            }
        }
        protected void write(string s)
        {
            connect();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(s);
            os.Write(data, 0, data.Length);
        }
        protected void newline()
        {
            connect();
            write("\r\n");
        }
        protected void writeln(string s)
        {
            connect();
            write(s);
            newline();
        }
        /// <summary>
        /// Turns 8 random bytes into a signed long and formats it with the Ra36 format through
        /// AnyRadix.
        /// </summary>
        protected static string randomString()
        {
            byte[] data = new byte[8];
            random.NextBytes(data);
            AnyRadix ar = new AnyRadix();
            long rand = BitConverter.ToInt64(data, 0);
            return String.Format(ar, "{0:Ra36}", rand);
        }
        /// <summary>
        /// Writes "--" and the boundary with no line break; writeName and post add the line ending
        /// that follows.
        /// </summary>
        private void writeBoundary()
        {
            write("--");
            write(boundary);
        }
        public ClientHttpRequest(Uri url)
        {
            webrequest = (HttpWebRequest)WebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";
            this.url = url;
        }
        /// <summary>
        /// Creates a new request, so call it before any part is written; both timeouts are in
        /// milliseconds.
        /// </summary>
        public void setParams(Uri url, int connectionTimeout, int readTimeout)
        {
            webrequest = (HttpWebRequest)WebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";

            webrequest.Timeout = connectionTimeout;
            webrequest.ReadWriteTimeout = readTimeout;

            this.url = url;
        }

        public void setParams(Uri url)
        {
            webrequest = (HttpWebRequest)WebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";

            this.url = url;
        }

        public ClientHttpRequest(Uri url, int connectionTimeout, int readTimeout)
        {
            setParams(url, connectionTimeout, readTimeout);
        }

        public ClientHttpRequest(String urlString)
        {
            setParams(new Uri(urlString));
        }

        /// <summary>
        /// Each call replaces the container, which drops earlier cookies; a null or empty string
        /// leaves it empty.
        /// </summary>
        public void setCookie(string cookie)
        {
            webrequest.CookieContainer = new CookieContainer();

            if (cookie != null && !cookie.Equals(""))
            {
                webrequest.CookieContainer.SetCookies(url, cookie);
            }
        }
        private void writeName(string name)
        {
            newline();
            write("Content-Disposition: form-data; name=\"");
            write(name);
            write("\"");
        }

        /// <summary>
        /// Writes a text part such as "--boundary", CRLF, Content-Disposition with name="x", a
        /// blank line, then the value and CRLF.
        /// </summary>
        public void setParameter(string name, string value)
        {
            writeBoundary();
            writeName(name);
            newline();
            newline();
            writeln(value);
        }
        /// <summary>
        /// Copies in 500000-byte chunks until Read returns 0, holding a lock on the input stream
        /// while copying.
        /// </summary>
        private static void pipe(Stream ins, Stream outs)
        {
            byte[] data = new byte[500000];
            int count;
            Monitor.Enter(ins);
            try
            {
                while ((count = ins.Read(data, 0, data.Length)) > 0)
                {

                    outs.Write(data, 0, count);
                }
            }
            finally
            {
                Monitor.Exit(ins);
            }
            outs.Flush();
        }

        public void setParameter(string name, string filename, Stream content)
        {
            writeBoundary();
            writeName(name);
            write("; filename=\"");
            write(filename);
            write("\"");
            newline();
            write("Content-Type: ");
            writeln("application/octet-stream");
            newline();
            // os is already open at this point because writeBoundary went through connect.
            pipe(content, os);
            newline();
        }
        public void setParameter(string name, string filename, FileInfo file)
        {
            writeBoundary();
            writeName(name);
            write("; filename=\"");
            write(filename);
            write("\"");
            newline();
            write("Content-Type: ");
            writeln("application/octet-stream");
            newline();

            // The file is closed as soon as its bytes have been copied.
            using (Stream content = file.OpenRead())
            {
                pipe(content, os);
            }
            newline();
        }

        public void setProxy(WebProxy webProxy)
        {
            if (webProxy != null)
            {
                webrequest.Proxy = webProxy;
            }
        }

        public void setParameter(string name, FileInfo file)
        {
            setParameter(name, file.Name, file);
        }

        /// <summary>
        /// Writes the terminating "--boundary--" line and closes the body before GetResponse sends
        /// the request.
        /// </summary>
        public Stream post()
        {
            writeBoundary();
            writeln("--");
            os.Close();
            return webrequest.GetResponse().GetResponseStream();
        }

        /// <summary>
        /// Reads from the container that setCookie creates.
        /// </summary>
        public string getCookie()
        {
            return webrequest.CookieContainer.GetCookieHeader(url);
        }
    }
}
