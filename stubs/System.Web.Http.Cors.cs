// Stand-in for Microsoft's System.Web.Http.Cors (Microsoft.AspNet.WebApi.Cors, not served here):
// only the members this service calls. The policy answers OPTIONS preflights and adds the
// Access-Control-Allow-* headers to every answer.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EnableCorsAttribute : Attribute
    {
        public readonly string origins, headers, methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        internal void AddHeaders(HttpRequestMessage request, HttpResponseMessage response)
        {
            // Here the configured origins string goes on every response, even one without an
            // Origin header; the CORS support in Web API adds the header only to cross-origin
            // requests and echoes the matching origin.
            response.Headers.Add("Access-Control-Allow-Origin", origins);
            if (request.Method != HttpMethod.Options) return;
            response.Headers.Add("Access-Control-Allow-Methods", methods);
            response.Headers.Add("Access-Control-Allow-Headers", headers);
        }
    }

    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration config, EnableCorsAttribute policy)
        {
            config.MessageHandlers.Add(new CorsHandler { policy = policy });
        }

        class CorsHandler : DelegatingHandler
        {
            public EnableCorsAttribute policy;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                HttpResponseMessage response = request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method")
                    ? new HttpResponseMessage(HttpStatusCode.OK)
                    : await base.SendAsync(request, cancellationToken);
                policy.AddHeaders(request, response);
                return response;
            }
        }
    }
}
