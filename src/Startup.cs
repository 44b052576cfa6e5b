/*
 * Configures the self-hosted Web API that Main starts on the job's local port, using the shared
 * JSON serializer settings.
 */
using System.Web.Http;
using Newtonsoft.Json.Serialization;
using Owin;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace rdrjob
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            var config = new HttpConfiguration();
            config.Formatters.JsonFormatter.SerializerSettings = Helper.GetJsonSerializerSettings;
            // Routes are taken from attribute routing rather than from a route table.
            config.MapHttpAttributeRoutes();

            appBuilder.UseWebApi(config);
        }
    }
}
