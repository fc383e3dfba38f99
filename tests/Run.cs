global using Xunit;
// Runs the game as a player does: the player (stubs/Player) and the portal stand-in (stubs/Portal),
// each a process of its own, the player in a game folder of its own.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

sealed class Proc : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Proc(string dll, string args, string dir, string portal = null)
    {
        var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + args)
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.Environment.Remove("GAME_PORTAL_URL");
        if (portal != null) info.Environment["GAME_PORTAL_URL"] = portal;
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Waits until the output matches; gives the pattern's first group.</summary>
    public string WaitFor(string pattern)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(20))
        {
            Match match = Regex.Match(Output, pattern);
            if (match.Success) return match.Groups[1].Value;
        }
        throw new TimeoutException(pattern + " not in:\n" + Output);
    }

    public void Send(params string[] lines)
    {
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>Ends the input and gives all that the program printed.</summary>
    public string Finish()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(120000)) throw new TimeoutException(Output);
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

/// <summary>The portal stand-in, started on 127.0.0.1.</summary>
public sealed class Portal : IDisposable
{
    readonly Proc process;
    public readonly string Url;

    public Portal() : this("") { }

    internal Portal(string args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        process = new Proc("Portal.dll", "--urls " + Url + " " + args, AppContext.BaseDirectory);
        process.WaitFor("Now listening");
    }

    /// <summary>The code of the last mail of that kind to that address.</summary>
    public string Code(string email, string kind = "verification")
        => process.WaitFor("(?s).*mail to " + Regex.Escape(email) + ": " + kind + " code (\\d+)");

    /// <summary>An account made through the portal's own sign-up, as the game makes it.</summary>
    public void Account(string player, string password)
    {
        using var client = new HttpClient();
        string Post(string path, params (string, string)[] fields)
            => client.PostAsync(Url + path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))))
                .Result.Content.ReadAsStringAsync().Result;
        string email = player + "@example.com";
        Assert.Equal("ok", Post("/sign-up/sign-up.php", ("player_name", player), ("password", password), ("email", email)));
        Post("/sign-up/verify.php", ("player_name", player), ("password", password), ("email", email), ("verification_code", Code(email)));
    }

    public void Dispose() => process.Dispose();
}

static class Game
{
    /// <summary>A new game folder, with the data folders of a clean checkout.</summary>
    public static string Folder()
    {
        string dir = Directory.CreateTempSubdirectory("game").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Assets/Data/Songs"));
        Directory.CreateDirectory(Path.Combine(dir, "Assets/Data/Story/chapter"));
        return dir;
    }

    /// <summary>Starts the player in the folder, types the lines and gives what it printed.</summary>
    public static string Play(string dir, string portal, params string[] lines) => PlayScene(dir, portal, "", lines);

    public static string PlayScene(string dir, string portal, string scene, params string[] lines)
    {
        using var player = new Proc("Player.dll", scene, dir, portal);
        player.Send(lines);
        return player.Finish();
    }

    public static string[] SignIn(string player, string password)
        => new[] { "set ifPlayer " + player, "set ifPassword " + password, "OnClick sign-in" };

    /// <summary>What the player printed after the last line that contains the mark.</summary>
    public static string After(this string output, string mark) => output.Substring(output.LastIndexOf(mark));

    /// <summary>What the player printed after the first line that contains the mark.</summary>
    public static string From(this string output, string mark) => output.Substring(output.IndexOf(mark));
}
