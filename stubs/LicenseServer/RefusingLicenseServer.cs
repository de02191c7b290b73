// STAND-IN: replaces the MELLATRA licence server, which cannot be had here. It refuses every
// request and never grants a licence, a trial or a token.
namespace MELLATRA.Stubs.LicenseServer;

public static class RefusingLicenseServer
{
    private const string Refused = "Licence refused: this stand-in licence server grants nothing.";

    public static void Map(IEndpointRouteBuilder app)
    {
        // ── Activate, validate, trial: answered, but never granted ──
        foreach (string path in new[] { "/api/license/activate", "/api/license/validate", "/api/license/trial" })
        {
            app.MapPost(path, () => Results.Json(new { success = false, message = Refused }));
        }

        // ── Deactivate: there is nothing to release ──
        app.MapPost("/api/license/deactivate", () =>
            Results.Json(new { success = false, message = Refused }, statusCode: StatusCodes.Status403Forbidden));
    }
}
