// Stand-in for the company's web server (www.company.example, files.company.example) and YouTube: serves the files under data/.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

WebApplication app = WebApplication.CreateBuilder(args).Build();
string data = Path.Combine(app.Environment.ContentRootPath, "data");
FileExtensionContentTypeProvider contentTypes = new FileExtensionContentTypeProvider();

// News: data/news/<lang>.json, each entry published age_days before now.
JsonArray ReadNews(string lang)
{
    string file = Path.Combine(data, "news", Path.GetFileName(lang) + ".json");
    return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : null;
}

DateTimeOffset Published(JsonNode entry)
{
    return DateTimeOffset.UtcNow.AddDays(-(double)entry["age_days"]);
}

IResult SendFile(string path)
{
    path = Path.GetFullPath(path);
    if (Directory.Exists(path))
    {
        path = Path.Combine(path, "index.html");
    }
    if (!path.StartsWith(data + Path.DirectorySeparatorChar) || !File.Exists(path))
    {
        return Results.NotFound();
    }
    return Results.File(path, contentTypes.TryGetContentType(path, out string type) ? type : "application/octet-stream");
}

app.MapGet("/api/news/{lang}", (string lang, long? since) =>
{
    JsonArray news = ReadNews(lang);
    if (news == null)
    {
        return Results.NotFound();
    }
    return Results.Json(news
        .Where(n => Published(n).ToUnixTimeSeconds() > (since ?? 0))
        .OrderByDescending(n => Published(n))
        .Select(n => new JsonObject
        {
            ["uid"] = n["uid"].DeepClone(),
            ["title"] = n["title"]?.DeepClone(),
            ["thumbnail_url"] = n["thumbnail_url"]?.DeepClone(),
            ["text_plain_short"] = n["text_plain_short"]?.DeepClone(),
            ["timestamp"] = Published(n).ToUnixTimeSeconds()
        }));
}).RequireHost("www.company.example");

app.MapGet("/api/news/{lang}/{uid}", (string lang, string uid) =>
{
    JsonNode entry = ReadNews(lang)?.FirstOrDefault(n => (string)n["uid"] == uid);
    if (entry == null)
    {
        return Results.NotFound();
    }
    JsonObject full = entry.DeepClone().AsObject();
    full.Remove("age_days");
    full["timestamp"] = Published(entry).ToUnixTimeMilliseconds();
    return Results.Json(full);
}).RequireHost("www.company.example");

app.MapGet("/watch", (string v) => SendFile(Path.Combine(data, "www.youtube.com", "watch", Path.GetFileName(v ?? "") + ".html")))
    .RequireHost("www.youtube.com");

app.MapFallback("{*path}", (HttpContext context) =>
    SendFile(Path.Combine(data, Path.GetFileName(context.Request.Host.Host), context.Request.Path.Value.TrimStart('/'))));

app.Run();
