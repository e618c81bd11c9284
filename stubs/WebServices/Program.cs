// Stand-in for the maker's web services, which cannot be had: an ASP.NET minimal API that listens on
// 127.0.0.1 only (the port from --urls, default 5080). Each group of routes has a file of its own and
// is mapped here. Settings: --latest (the version file, default latest.json beside the program),
// --data (where what is sent is stored, default <temp>/SelroRen-WebServices) and --buildings (the
// buildings file, default buildings.json beside the program).
using System.Net;

namespace WebServices;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Whatever host --urls names, only the loopback address is bound.
        int port = new Uri((builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].Replace("*", "localhost").Replace("+", "localhost")).Port;
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        string data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "SelroRen-WebServices");
        Licence.Map(app);
        Relay.Map(app);
        Reports.Map(app, data, app.Configuration["latest"] ?? Path.Combine(AppContext.BaseDirectory, "latest.json"));
        Buildings.Map(app, app.Configuration["buildings"] ?? Path.Combine(AppContext.BaseDirectory, "buildings.json"));
        return app;
    }
}
