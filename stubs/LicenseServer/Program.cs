// STAND-IN: the MELLATRA licence server, which cannot be had here. It refuses every request.
// Start it with a loopback URL: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5000
using MELLATRA.Stubs.LicenseServer;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: MELLATRA.Stubs.LicenseServer <url, such as http://127.0.0.1:5000>");
    return 2;
}

var app = WebApplication.Create();
app.Urls.Add(args[0]);
RefusingLicenseServer.Map(app);
app.Run();
return 0;
