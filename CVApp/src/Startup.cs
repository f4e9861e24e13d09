using System.Web.Http;
using Owin;

namespace CVApp
{
    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder app)
        {
            HttpConfiguration config = ConfigureWebApi();
            app.UseWebApi(config);
        }

        private HttpConfiguration ConfigureWebApi()
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            // An empty route template sends POSTs to the root path to CVController.Post, which
            // matches the client URL.
            config.Routes.MapHttpRoute("Root", "", new { controller = "CV", action = "Post" });

            return config;
        }
    }
}
