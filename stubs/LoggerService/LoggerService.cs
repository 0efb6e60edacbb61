// Stand-in for the logger web service: a small working HTTP server that accepts the tokens it is started with,
// validates tokens and receives uploaded trace files into a folder.
// Usage: mono LoggerService.exe <prefix, e.g. http://127.0.0.1:8080/> <folder for received files> <accepted token>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class LoggerService : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _folder;
        readonly HashSet<string> _acceptedTokens;

        /// <summary>Each upload taken, in arrival order.</summary>
        public List<(string FileName, long Size, string VdaVersion, string VdaSid)> Uploads { get; } = new List<(string, long, string, string)>();

        public LoggerService(string prefix, string folder, IEnumerable<string> acceptedTokens)
        {
            _folder = folder;
            _acceptedTokens = new HashSet<string>(acceptedTokens);
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using var service = new LoggerService(args[0], Directory.CreateDirectory(args[1]).FullName, args.Skip(2));
            Console.WriteLine("Logger service listening on {0}, saving uploads into {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                // A request that fails, even one the listener has already answered, costs only itself.
                _ = Task.Run(() => Respond(context));
            }
        }

        void Respond(HttpListenerContext context)
        {
            try
            {
                Handle(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Console.WriteLine("Bad request: {0}", e.Message);
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            }
            finally
            {
                context.Response.Close();
            }
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The token is the raw Authorization value, with no scheme.
            var token = request.Headers["Authorization"];
            var accepted = token != null && _acceptedTokens.Contains(token);
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /api/token/validate":
                    response.StatusCode = (int)(accepted ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
                    if (accepted)
                    {
                        var body = Encoding.UTF8.GetBytes(token);
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    break;
                case "POST /api/logs/upload":
                    response.StatusCode = (int)(accepted ? Upload(request) : HttpStatusCode.Unauthorized);
                    break;
                default:
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    break;
            }
        }

        HttpStatusCode Upload(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var parts = content.ReadAsMultipartAsync().GetAwaiter().GetResult().Contents;
            HttpContent Part(string name) => parts.FirstOrDefault(p => p.Headers.ContentDisposition?.Name?.Trim('"') == name);

            var logFile = Part("logfile");
            if (logFile == null)
            {
                return HttpStatusCode.BadRequest;
            }

            var fileName = Path.GetFileName(logFile.Headers.ContentDisposition.FileName.Trim('"'));
            var data = logFile.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            File.WriteAllBytes(Path.Combine(_folder, fileName), data);
            var upload = (FileName: fileName, Size: (long)data.Length, VdaVersion: Part("vdaVersion")?.ReadAsStringAsync().Result, VdaSid: Part("vdaSid")?.ReadAsStringAsync().Result);
            Console.WriteLine("Received {0} ({1} bytes), vdaVersion {2}, vdaSid {3}", upload.FileName, upload.Size, upload.VdaVersion, upload.VdaSid);
            lock (Uploads)
            {
                Uploads.Add(upload);
            }
            return HttpStatusCode.Created;
        }

        public void Dispose() => _listener.Close();
    }
}
