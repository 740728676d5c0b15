/*
 * Configures Web API by allowing cross-origin calls from any origin, header and method, enabling
 * attribute routes, and then mapping api/ and v1/ convention routes with an optional id.
 */
using System.Web.Http;
using System.Web.Http.Cors;

namespace services.mvc.api
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config) {
            EnableCorsAttribute cors = new EnableCorsAttribute("*", "*", "*");
            config.EnableCors(cors);

            // Rutas de API web
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // The same controllers are reachable under a v1 prefix, and id stays optional here
            // too.
            config.Routes.MapHttpRoute(
                name: "DefaultApiV1",
                routeTemplate: "v1/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
