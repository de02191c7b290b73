using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace MELLATRA.Tests.Helpers;

/// <summary>
/// An HTTP server on 127.0.0.1 and a free port, started and stopped by the test that uses it.
/// Requests holds "METHOD path range" for every request it received.
/// </summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public ConcurrentQueue<string> Requests { get; }
    public string BaseUrl => _app.Urls.First();

    private LocalServer(WebApplication app, ConcurrentQueue<string> requests)
    {
        _app = app;
        Requests = requests;
    }

    public static async Task<LocalServer> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var requests = new ConcurrentQueue<string>();
        app.Use((ctx, next) =>
        {
            requests.Enqueue($"{ctx.Request.Method} {ctx.Request.Path} {ctx.Request.Headers.Range}".Trim());
            return next(ctx);
        });
        map(app);
        await app.StartAsync();
        return new LocalServer(app, requests);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
