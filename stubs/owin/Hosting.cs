// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin),
// which the registry here does not serve: an HttpListener hands each request to Web API's own
// HttpServer and writes its answer back.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Real Owin's IAppBuilder holds no listener; it builds a middleware pipeline through Use,
        /// Build, New and Properties.
        /// </summary>
        HttpListener Listener { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            // The real UseWebApi only adds Web API middleware to the pipeline; this stub instead
            // starts its own accept loop and serves each request on a pool thread.
            Task.Run(async () =>
            {
                while (app.Listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await app.Listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    var _ = Task.Run(() => Serve(invoker, context));
                }
            });
            return app;
        }

        private static async Task Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
            {
                Content = new StreamContent(context.Request.InputStream)
            };
            foreach (var name in context.Request.Headers.AllKeys)
            {
                var values = context.Request.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }

            var response = context.Response;
            try
            {
                using (var answer = await invoker.SendAsync(request, CancellationToken.None))
                {
                    response.StatusCode = (int)answer.StatusCode;
                    var headers = answer.Content == null ? answer.Headers : answer.Headers.Concat(answer.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                        response.Headers.Add(header.Key, string.Join(", ", header.Value));
                    if (answer.Content != null)
                    {
                        var body = await answer.Content.ReadAsByteArrayAsync();
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : IAppBuilder, IDisposable
        {
            public HttpListener Listener { get; } = new HttpListener();

            public void Dispose() => Listener.Close();
        }

        /// <summary>Listens on url, lets TStartup's Configuration set up the app; dispose to stop.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            app.Listener.Prefixes.Add(url.TrimEnd('/') + "/");
            app.Listener.Start();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            return app;
        }
    }
}
