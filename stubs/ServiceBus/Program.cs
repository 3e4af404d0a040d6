// Stand-in for the training-videos service (ServiceBus.asmx), which can't be had here.
// UploadVideo hands out this stand-in's own PUT address for the file, the PUT stores the
// video in the uploads folder, and NotifyUploadVideo tells whether that file has arrived.
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null); // a video has any size
var app = builder.Build();

string folder = Path.Combine(app.Environment.ContentRootPath, "uploads");
Directory.CreateDirectory(folder);

// Only the last part of the name, so that a path can't reach outside the folder.
string Stored(string filename) => Path.Combine(folder, filename.Substring(filename.LastIndexOfAny(new[] { '\\', '/' }) + 1));

// The window reads Payload, then HasError.
IResult Answer(string payload, bool hasError) =>
    Results.Content(new XElement("Response", new XElement("Payload", payload), new XElement("HasError", hasError)).ToString(), "text/xml");

app.MapGet("/ServiceBus.asmx/UploadVideo", (HttpRequest request, string? username, string? pass, string? filename) =>
    string.IsNullOrEmpty(username) || string.IsNullOrEmpty(pass)
        ? Answer("Usuário ou senha não informados.", true)
        : Answer($"{request.Scheme}://{request.Host}/uploads?filename={Uri.EscapeDataString(filename ?? "")}", false));

app.MapPut("/uploads", async (HttpRequest request, string filename) =>
{
    using (FileStream file = File.Create(Stored(filename)))
    {
        await request.Body.CopyToAsync(file);
    }
    return Results.Ok();
});

app.MapGet("/ServiceBus.asmx/NotifyUploadVideo", (string? filename) =>
    File.Exists(Stored(filename ?? ""))
        ? Answer(filename!, false)
        : Answer("Arquivo não recebido.", true));

app.Run();
