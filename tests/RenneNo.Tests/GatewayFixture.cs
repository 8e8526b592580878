using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace RenneNo.Tests;

/// <summary>
/// The gateway stand-in, started once in this process at the address that app_config.json names.
/// Everything it and the launcher print to the console is kept for the tests to read.
/// </summary>
public sealed class GatewayFixture
{
    private const int Port = 5080;
    private static readonly StringBuilder Output = new();

    /// <summary>
    /// Runs before any test: the launcher's data (HOME/.local/share) and temp folders, and the
    /// game's, go to a folder of this run instead of the user's profile. The stand-in game stays
    /// one second.
    /// </summary>
    [ModuleInitializer]
    internal static void UseRunFolders()
    {
        var home = Directory.CreateTempSubdirectory("renneno-jobs-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName);
        Environment.SetEnvironmentVariable("GAME_SECONDS", "1");
        // Retried, as files written by work still finishing at exit can make a pass fail.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            for (var attempt = 0; attempt < 5 && Directory.Exists(home); attempt++)
            {
                try { Directory.Delete(home, recursive: true); } catch (IOException) { Thread.Sleep(200); }
            }
        };
    }

    public GatewayFixture()
    {
        if (Answers())
        {
            throw new InvalidOperationException($"Another process listens on 127.0.0.1:{Port}.");
        }
        Console.SetOut(new Tee(Console.Out));
        Exception? failure = null;
        new Thread(() =>
        {
            try { Assembly.Load("Gateway").EntryPoint!.Invoke(null, [new[] { "--urls", $"http://127.0.0.1:{Port}" }]); }
            catch (Exception ex) { failure = ex; }
        }) { IsBackground = true }.Start();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Answers())
        {
            if (failure != null || DateTime.UtcNow > deadline)
            {
                throw new InvalidOperationException("The gateway stand-in did not start.", failure);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>The console lines printed so far.</summary>
    public string[] Lines
    {
        get { lock (Output) return Output.ToString().Split('\n'); }
    }

    /// <summary>The first console line holding all the given parts, waited for up to 15 seconds.</summary>
    public async Task<string> LineAsync(params string[] parts)
    {
        string? line = null;
        await LauncherTest.Eventually(() => Assert.NotNull(line = Lines.FirstOrDefault(l => parts.All(l.Contains))));
        return line!;
    }

    private static bool Answers()
    {
        using var client = new TcpClient();
        try
        {
            client.Connect("127.0.0.1", Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private sealed class Tee(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;

        public override void Write(char value)
        {
            lock (Output) Output.Append(value);
            inner.Write(value);
        }

        public override void Write(string? value)
        {
            lock (Output) Output.Append(value);
            inner.Write(value);
        }
    }
}

[CollectionDefinition(Name)]
public class GatewayCollection : ICollectionFixture<GatewayFixture>
{
    public const string Name = "Gateway";
}
