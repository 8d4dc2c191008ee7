// Stand-in for IIS: runs an ASP.NET site in-process under Mono, for starting the example site
// (HttpListener on 127.0.0.1) and for the tests (SiteHost.Start + Process, no sockets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Host
{
    [Serializable]
    public class HostResponse
    {
        public int Status;
        public string[] Headers;
        public byte[] Body;

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    public class SiteHost : MarshalByRefObject
    {
        public int Port { get; set; }

        public static SiteHost Start(string siteDir, int port = 80)
        {
            string dir = Path.GetFullPath(siteDir);
            string self = typeof(SiteHost).Assembly.Location;
            string target = Path.Combine(dir, "bin", Path.GetFileName(self));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (Path.GetFullPath(self) != target)
            {
                File.Copy(self, target, true);
            }
            var host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", dir);
            host.Port = port;
            return host;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public HostResponse Process(string method, string pathAndQuery, string[] headers, byte[] body)
        {
            var worker = new Worker(this, method, pathAndQuery, headers ?? new string[0], body ?? new byte[0]);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            return new HostResponse { Status = worker.Status, Headers = worker.ResponseHeaders.ToArray(), Body = worker.Output.ToArray() };
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Host.exe <siteDir> [port]");
                Environment.Exit(2);
            }
            string portText = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("HOST_PORT");
            int port = string.IsNullOrEmpty(portText) ? 8080 : int.Parse(portText);
            SiteHost host = Start(args[0], port);
            var listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(host, context));
            }
        }

        private static void Serve(SiteHost host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                var headers = new List<string>();
                foreach (string name in request.Headers.AllKeys)
                {
                    headers.Add(name + ": " + request.Headers[name]);
                }
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                HostResponse result = host.Process(request.HttpMethod, request.RawUrl, headers.ToArray(), body.ToArray());
                response.StatusCode = result.Status;
                foreach (string header in result.Headers)
                {
                    int colon = header.IndexOf(':');
                    string name = header.Substring(0, colon), value = header.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = value;
                    }
                    else if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    {
                        response.RedirectLocation = value;
                    }
                    else if (!WebHeaderCollection.IsRestricted(name, true))
                    {
                        response.Headers.Add(name, value);
                    }
                }
                response.OutputStream.Write(result.Body, 0, result.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            response.Close();
        }

        private class Worker : SimpleWorkerRequest
        {
            private readonly SiteHost _host;
            private readonly string _method, _path, _query;
            private readonly string[] _headers;
            private readonly byte[] _body;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly MemoryStream Output = new MemoryStream();
            public readonly List<string> ResponseHeaders = new List<string>();
            public int Status = 200;

            public Worker(SiteHost host, string method, string pathAndQuery, string[] headers, byte[] body)
                : base(Uri.UnescapeDataString(pathAndQuery.Split('?')[0]).TrimStart('/'), Query(pathAndQuery), TextWriter.Null)
            {
                _host = host;
                _method = method;
                _path = pathAndQuery.Split('?')[0];
                _query = Query(pathAndQuery);
                _headers = headers;
                _body = body;
            }

            private static string Query(string pathAndQuery)
            {
                int mark = pathAndQuery.IndexOf('?');
                return mark < 0 ? "" : pathAndQuery.Substring(mark + 1);
            }

            private string Header(string name)
            {
                foreach (string header in _headers)
                {
                    int colon = header.IndexOf(':');
                    if (colon > 0 && string.Equals(header.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return header.Substring(colon + 1).Trim();
                    }
                }
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && _body.Length > 0)
                {
                    return _body.Length.ToString();
                }
                return null;
            }

            public override string GetHttpVerbName() { return _method; }
            public override string GetRawUrl() { return _query.Length == 0 ? _path : _path + "?" + _query; }
            public override string GetUriPath() { return Uri.UnescapeDataString(_path); }
            public override string GetFilePath() { return GetUriPath(); }
            /// <summary>
            /// Path info is always empty here, unlike IIS, which splits any trailing segment after
            /// the file name, as in /page.aspx/extra, into path info.
            /// </summary>
            public override string GetPathInfo() { return string.Empty; }
            public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, GetUriPath().TrimStart('/')); }
            public override string GetQueryString() { return _query; }
            public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(_query); }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return _host.Port; }
            public override string GetServerName() { return "127.0.0.1"; }
            public override string GetRemoteAddress() { return "127.0.0.1"; }
            public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
            public override string GetUnknownRequestHeader(string name) { return Header(name); }

            public override string[][] GetUnknownRequestHeaders()
            {
                var list = new List<string[]>();
                foreach (string header in _headers)
                {
                    int colon = header.IndexOf(':');
                    string name = header.Substring(0, colon).Trim();
                    if (GetKnownRequestHeaderIndex(name) < 0)
                    {
                        list.Add(new[] { name, header.Substring(colon + 1).Trim() });
                    }
                }
                return list.ToArray();
            }

            public override byte[] GetPreloadedEntityBody() { return _body; }
            public override int GetPreloadedEntityBodyLength() { return _body.Length; }
            public override int GetTotalEntityBodyLength() { return _body.Length; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
            public override void SendUnknownResponseHeader(string name, string value) { ResponseHeaders.Add(name + ": " + value); }
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (var file = File.OpenRead(filename))
                {
                    SendFile(file, offset, length);
                }
            }

            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
                using (var file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
                {
                    SendFile(file, offset, length);
                }
            }

            private void SendFile(Stream file, long offset, long length)
            {
                file.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                int read = 0, n;
                while (read < buffer.Length && (n = file.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += n;
                }
                Output.Write(buffer, 0, read);
            }

            public override void FlushResponse(bool finalFlush) { if (finalFlush) Done.Set(); }
            public override void CloseConnection() { Done.Set(); }
            public override void EndOfRequest() { Done.Set(); }
        }
    }
}
