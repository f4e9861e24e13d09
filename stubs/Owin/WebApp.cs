// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener, Microsoft.AspNet.WebApi.Owin), which no registry here serves.
// Only the members that CVApp calls: WebApp.Start serves the url with System.Net.HttpListener and
// hands each request to Web API's own HttpServer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.Properties[WebApp.WebApiConfigurationKey] = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        string RemoteIpAddress { get; }
        int? RemotePort { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
    }

    internal class OwinContext : IOwinContext, IOwinRequest
    {
        private readonly IPEndPoint _remote;

        public OwinContext(IPEndPoint remote)
        {
            _remote = remote;
        }

        public IOwinRequest Request => this;
        public string RemoteIpAddress => _remote?.Address.ToString();
        public int? RemotePort => _remote?.Port;
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return (IOwinContext)request.Properties[WebApp.OwinContextKey];
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        internal const string OwinContextKey = "owin.Context";
        internal const string WebApiConfigurationKey = "webapi.Configuration";

        private class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates the startup class, lets its Configuration fill the app, and serves url + "/".
        /// Disposing the result stops the listener.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });
            return new ListenerHost(url + "/", (HttpConfiguration)app.Properties[WebApiConfigurationKey]);
        }

        private class ListenerHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpMessageInvoker _invoker;

            public ListenerHost(string prefix, HttpConfiguration configuration)
            {
                _invoker = new HttpMessageInvoker(new HttpServer(configuration));
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // the listener was closed
                    }
                    _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                HttpListenerRequest req = context.Request;
                HttpListenerResponse res = context.Response;
                using (var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url))
                {
                    request.Content = new StreamContent(req.InputStream);
                    foreach (string name in req.Headers)
                    {
                        if (!request.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name)))
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name));
                        }
                    }
                    request.Properties[OwinContextKey] = new OwinContext(req.RemoteEndPoint);
                    try
                    {
                        using (HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None))
                        {
                            res.StatusCode = (int)response.StatusCode;
                            res.StatusDescription = response.ReasonPhrase;
                            if (response.Content != null)
                            {
                                res.ContentType = response.Content.Headers.ContentType?.ToString();
                                byte[] body = await response.Content.ReadAsByteArrayAsync();
                                res.ContentLength64 = body.Length;
                                await res.OutputStream.WriteAsync(body, 0, body.Length);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        res.StatusCode = (int)HttpStatusCode.InternalServerError;
                    }
                    res.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _invoker.Dispose();
            }
        }
    }
}
