// Stand-in for the licence server, which can't be had here. It serves the window's two calls,
// POST /api.php?action=activate and ?action=check with the multipart field license_key, and
// refuses every key: ok is always false.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api.php", async (HttpRequest request, string? action) =>
{
    string key = request.HasFormContentType ? (await request.ReadFormAsync())["license_key"].ToString().Trim() : "";
    if (action != "activate" && action != "check")
        return Results.Json(new { ok = false, error = $"Неизвестное действие: {action}" });
    if (key.Length == 0)
        return Results.Json(new { ok = false, error = "Не указан ключ license_key" });
    return Results.Json(new { ok = false, message = $"Ключ {key} не принят" });
});

app.Run();
