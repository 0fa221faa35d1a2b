// Stand-in for the plugin's licence server: every request (any method, any path, any body) is refused with
// HTTP 403 and {"success":false,"status":"refused","message":"licence refused by the stand-in"}. It never
// answers a success.
namespace Licence.Server
{
    public static class LicenceStandIn
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            app.Run(context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return context.Response.WriteAsJsonAsync(new { success = false, status = "refused", message = "licence refused by the stand-in" });
            });
            return app;
        }
    }
}
