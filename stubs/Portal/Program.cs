// A plain stand-in for the game's web portal (https://game-portal.example/), not the real server:
// accounts, verification codes and tokens are kept in memory, a mail is a line on this console, and
// the content (songs, news, story chapters) is the folder Content/ beside this file.
// Start: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 [--LatestVersion 1.1]
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string content = Path.Combine(AppContext.BaseDirectory, "Content");
var accounts = new Dictionary<string, (string email, string password)>();
var signUps = new Dictionary<string, (string email, string password, string code)>();
var resetCodes = new Dictionary<string, string>();
var tokens = new Dictionary<string, string>();
object gate = new object();

string Token(string player)
{
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = player;
    return token;
}

string Mail(string email, string what)
{
    string code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    Console.WriteLine($"mail to {email}: {what} code {code}");
    return code;
}

bool Valid(string s) => Regex.IsMatch(s ?? "", "^[A-Za-z0-9_]+$");

// Every form address answers through this: the form's fields in, a text out.
void Form(string path, Func<IFormCollection, string, string> answer)
    => app.MapPost(path, async (HttpRequest request) =>
    {
        IFormCollection form = await request.ReadFormAsync();
        string origin = $"{request.Scheme}://{request.Host}/";
        lock (gate) return answer(form, origin);
    });

Form("/sign-up/sign-up.php", (f, _) =>
{
    string player = f["player_name"], email = f["email"], password = f["password"];
    if (!Valid(player) || !Valid(password)) return "invalidStr";
    if (accounts.ContainsKey(player)) return "player name is already in use.";
    if (accounts.Values.Any(a => a.email == email)) return "email Address is already in use.";
    signUps[player] = (email, password, Mail(email, "verification"));
    return "ok";
});

Form("/sign-up/verify.php", (f, _) =>
{
    string player = f["player_name"];
    // No product key is made for this stand-in: every key is refused.
    if (f.ContainsKey("product_key") || !signUps.TryGetValue(player, out var signUp)
        || signUp.code != f["verification_code"] || signUp.email != f["email"] || signUp.password != f["password"])
        return "verification failed";
    signUps.Remove(player);
    accounts[player] = (signUp.email, signUp.password);
    return Token(player);
});

Form("/login/login.php", (f, _) =>
    accounts.TryGetValue(f["player_name"], out var account) && account.password == f["password"] ? Token(f["player_name"]) : "failed");

Form("/sign-up/reset.php", (f, _) =>
{
    string player = f["player_name"];
    switch ((string)f["action"])
    {
        case "forget_password":
            if (!accounts.TryGetValue(player ?? "", out var account)) return "player not found";
            resetCodes[player] = Mail(account.email, "password reset");
            return "ok";
        case "verify":
            if (!resetCodes.TryGetValue(player ?? "", out string code) || code != f["verification_code"]) return "verification failed";
            resetCodes.Remove(player);
            return Token(player);
        case "reset_password":
            if (!tokens.TryGetValue(f["token"], out player) || !Valid(f["password"])) return "invalid request";
            accounts[player] = (accounts[player].email, f["password"]);
            return "ok";
    }
    return "invalid request";
});

// New content: what changed after the player's last check.
bool IsNew(string path, IFormCollection f)
{
    DateTime since = DateTime.ParseExact(f["last_check_date"], "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
    IEnumerable<string> files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new[] { path };
    return files.Any(file => File.GetLastWriteTime(file) > since);
}

Form("/search-new-songs/search-new-songs.php", (f, origin) => System.Text.Json.JsonSerializer.Serialize(
    Directory.GetFiles(Path.Combine(content, "songs"), "*.chart").Order()
        .Where(chart => IsNew(chart, f))
        .Select(chart => Path.GetFileNameWithoutExtension(chart))
        .Select(id => new
        {
            title = "Song " + id,
            id,
            chart = origin + "files/songs/" + id + ".chart",
            wav = origin + "files/songs/" + id + ".mp3",
            image = origin + "files/songs/" + id + ".png",
        })));

Form("/news/news.php", (f, _) => "[" + string.Join(",",
    Directory.GetFiles(Path.Combine(content, "news"), "*.json").Order().Where(news => IsNew(news, f)).Select(File.ReadAllText)) + "]");

Form("/story/story.php", (f, origin) => System.Text.Json.JsonSerializer.Serialize(
    Directory.GetDirectories(Path.Combine(content, "story")).Order()
        .Where(chapter => IsNew(chapter, f))
        .Select(chapter => new
        {
            title = File.ReadLines(Path.Combine(chapter, "1")).First().TrimStart('/', ' '),
            id = Path.GetFileName(chapter),
            date = Directory.GetFiles(chapter, "*", SearchOption.AllDirectories).Max(File.GetLastWriteTime).ToString("yyyy/MM/dd HH:mm:ss"),
            story_file = origin + "files/story/" + Path.GetFileName(chapter) + ".zip",
        })));

// A chapter's zip: its entries are <id>/..., made from the chapter's folder.
app.MapGet("/files/story/{id}.zip", (string id) =>
{
    string chapter = Path.Combine(content, "story", id);
    if (!Valid(id) || !Directory.Exists(chapter)) return Results.NotFound();
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(chapter, zip, CompressionLevel.Fastest, includeBaseDirectory: true);
    return Results.Bytes(zip.ToArray(), "application/zip");
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(content),
    RequestPath = "/files",
    ServeUnknownFileTypes = true,
});

app.MapGet("/download/latest-version.php", () => app.Configuration["LatestVersion"] ?? "1.0");

app.Run();
