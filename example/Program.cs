// The client application's part in one short console: logs a callsign in to the voice server,
// then runs one command a line from standard input (see the README).
using Rentatra.Client.Shared;

if (args.Length < 5)
{
    Console.Error.WriteLine("用法: dotnet run --project example -- HOST PORT CALLSIGN PASSWORD CA_FILE [FREQUENCY]");
    return 2;
}

var cfg = new VoiceConfig { VoiceHost = args[0], VoicePort = int.Parse(args[1]), Callsign = args[2], Password = args[3] };
// LoadCa combines the path with the program's folder, so it is given a full path.
var client = new MumbleClient(cfg, TlsUtil.LoadCa(Path.GetFullPath(args[4])), Console.WriteLine);
// Freq is kept even when the switch fails, so the seating after login uses it.
if (args.Length > 5) client.SwitchToFreq(args[5]);
if (!await client.ConnectAsync()) return 1;

void Report(bool ok) => Console.WriteLine(ok ? "True" : $"False {client.LastError}");

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Trim().Split(' ', 2);
    string arg = parts.Length > 1 ? parts[1].Trim() : "";
    var voice = client.Voice;
    switch (parts[0])
    {
        case "quit":
            client.Disconnect();
            return 0;
        case "status":
            Console.WriteLine($"Ready={client.Ready} Session={client.Session} Welcome={client.Welcome} " +
                $"Rejected={client.Rejected} LastError={client.LastError} CurrentChannel={client.CurrentChannel} " +
                $"Freq={client.Freq} AudioOk={client.AudioOk}");
            Console.WriteLine(voice == null ? "Voice: 音频未启动" :
                $"Voice: MicOk={voice.MicOk} SpkOk={voice.SpkOk} SentFrames={voice.SentFrames} RecvFrames={voice.RecvFrames}");
            break;
        case "channels":
            Console.WriteLine("频道: " + string.Join(" | ", client.ChannelNames()));
            foreach (var kv in client.Users) Console.WriteLine($"用户 {kv.Key}: {kv.Value}");
            break;
        case "join": Report(client.SwitchChannel(arg)); break;
        case "freq": Report(client.SwitchToFreq(arg)); break;
        case "lobby": Report(client.FallbackToLobby()); break;
        case "loopback": client.LoopbackTest = arg == "on"; break;
        case "ptt" or "tone" when voice == null:
            Console.WriteLine("音频未启动（服务器尚未下发加密参数，或音频设备打不开）");
            break;
        case "ptt": voice.Talking = arg == "on"; break;
        case "tone": voice.SendTestTone(); break;
        case "protect": Console.WriteLine(Dpapi.Protect(arg)); break;
        case "unprotect": Console.WriteLine(Dpapi.Unprotect(arg)); break;
        case "resolve":
            try { Console.WriteLine(DnsResolver.Resolve(arg)); }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            break;
        default:
            Console.WriteLine($"未知命令: {parts[0]}");
            break;
    }
}
client.Disconnect();
return 0;
