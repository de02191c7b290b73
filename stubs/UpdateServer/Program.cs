// STAND-IN: the MELLATRA update server, which cannot be had here. It serves the releases found in
// a folder. Start it with a loopback URL and that folder:
// dotnet run --project stubs/UpdateServer -- http://127.0.0.1:5200 <releases folder>
using MELLATRA.Stubs.UpdateServer;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: MELLATRA.Stubs.UpdateServer <url, such as http://127.0.0.1:5200> <releases folder>");
    return 2;
}

var app = WebApplication.Create();
app.Urls.Add(args[0]);
ReleaseFolderUpdateServer.Map(app, Path.GetFullPath(args[1]));
app.Run();
return 0;
