using System.Diagnostics;
using Xunit;

namespace Rentatra.Client.Shared.Tests;

/// <summary>
/// Starts the voice server of stubs/voice-server.sh (Debian's murmurd) on its own port for the
/// tests of the "voice" collection, and stops it after them.
/// </summary>
public sealed class VoiceServer : IDisposable
{
    public const int Port = 64739;
    public const string Password = "rentatra-test";
    public const string WelcomeText = "欢迎使用 Rentatra 语音（测试）";

    private static readonly string Root = FindRoot();
    public string CaFile { get; } = Path.Combine(Root, ".voice-run", Port.ToString(), "rentatra-ca.crt");

    public VoiceServer() => Script("start");

    public void Dispose() => Script("stop");

    /// <summary>Creates a client for callsign and starts its login, through port when given.</summary>
    public MumbleClient Connect(string callsign, string? freq = null, string password = Password, int port = Port)
    {
        var cfg = new VoiceConfig { VoiceHost = "localhost", VoicePort = port, Callsign = callsign, Password = password };
        var client = new MumbleClient(cfg, TlsUtil.LoadCa(CaFile), _ => { });
        if (freq != null) client.SwitchToFreq(freq);
        Assert.True(client.ConnectAsync().GetAwaiter().GetResult());
        return client;
    }

    /// <summary>Polls until the condition holds, for at most 10 s.</summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(10)) Assert.Fail("超时: " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>Logs in and waits until the client is seated.</summary>
    public MumbleClient Seated(string callsign, string? freq = null)
    {
        var client = Connect(callsign, freq);
        WaitFor(() => client.CurrentChannel.Length > 0, callsign + " 落位");
        return client;
    }

    private static void Script(string command)
    {
        var psi = new ProcessStartInfo("bash", $"stubs/voice-server.sh {command} {Port}")
        {
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["VOICE_PASSWORD"] = Password;
        psi.Environment["VOICE_WELCOME"] = WelcomeText;
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"voice-server.sh {command}: {output}");
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "voice-server.sh"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/voice-server.sh");
    }
}

[CollectionDefinition("voice")]
public class VoiceCollection : ICollectionFixture<VoiceServer> { }
