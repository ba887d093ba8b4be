// Stand-in for Nancy.Hosting.Self, Nancy's self-host, which no registry here serves. Only what Program.Run and the
// stand-in services call: it serves the bootstrapper's modules on HttpListener at the base URI, each request on a
// thread of its own, so that requests run side by side.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; }
    }

    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly DefaultNancyBootstrapper bootstrapper;

        public NancyHost(Uri baseUri, DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration)
        {
            this.bootstrapper = bootstrapper;
            // Only scheme, host and port are used and the configuration is ignored. Nancy's own
            // self-host serves under the full base URI.
            listener.Prefixes.Add(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        new Thread(() => Serve(context)).Start();
                    }
                    catch (Exception)
                    {
                        // the listener was closed
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            Tuple<int, string> answer = bootstrapper.Handle(context.Request.HttpMethod, context.Request.RawUrl).Result;
            byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
            try
            {
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the host was stopped, or the caller went away, while the request ran: only this answer is lost
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
