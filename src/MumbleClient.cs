/*
 * Speaks the Mumble voice protocol for one user. A TLS control connection carries protobuf
 * messages framed by a 6-byte header. Once the server sends crypto keys, audio flows over
 * encrypted UDP or else is tunneled through the same TLS stream. ConnectAsync sends Version and
 * Authenticate and starts ReadLoop and PingLoop. ReadLoop dispatches each frame to Handle, which
 * records the session, channels and users, joins a default channel and starts audio. All loops
 * share the volatile _running flag and stop once Disconnect, a Reject or a read failure clears it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Rentatra.Client.Shared;

public class MumbleClient
{
    // Mumble 控制面消息类型
    private const int MVersion = 0, MUdpTunnel = 1, MAuthenticate = 2, MPing = 3, MReject = 4,
        MServerSync = 5, MChannelState = 7, MUserState = 9, MCryptSetup = 15;

    private readonly VoiceConfig _cfg;
    private readonly X509Certificate2Collection _ca;
    private readonly Action<string> _log;
    private TcpClient? _tcp;
    private SslStream? _ssl;
    /// <summary>
    /// Every background loop checks this flag to exit; it is cleared by Disconnect, by a Reject and
    /// when ReadLoop ends.
    /// </summary>
    private volatile bool _running;
    private Task? _loop, _pinger;

    private UdpClient? _udp;
    /// <summary>
    /// Outgoing audio sequence, kept within 16 bits and advanced only by BuildAudio.
    /// </summary>
    private int _seq;
    private int _udpFail;
    private int _udpBad;
    /// <summary>
    /// Written by UdpLoop when a ping reply arrives and read by SendAudioFrame from the audio
    /// thread.
    /// </summary>
    private bool _udpPingSeen;
    private long _framesRecv;
    private int _unknownTypes;
    public bool LoopbackTest;          // 自检：强制开回环

    private readonly MumbleCrypt _crypt = new();
    /// <summary>
    /// Holds the highest sequence seen per sender session. Packets at or below it, by less than
    /// half the 16-bit sequence space, are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<uint, uint> _lastSeq = new();   // 接收按 session 的序号

    public VoiceEngine? Voice { get; private set; }
    public bool AudioOk => Voice != null && (Voice.MicOk || Voice.SpkOk);

    /// <summary>
    /// Stays -1 until ServerSync arrives; SwitchChannel, JoinDefaultChannel and SendAudioFrame
    /// treat a negative value as not logged in.
    /// </summary>
    public int Session { get; private set; } = -1;
    public string Welcome { get; private set; } = "";
    public SortedDictionary<uint, string> Channels { get; } = new();
    public SortedDictionary<uint, string> Users { get; } = new();
    /// <summary>
    /// Goes false as soon as _running drops, even though Session keeps its last value.
    /// </summary>
    public bool Ready => Session >= 0 && _running;
    public bool Rejected { get; private set; }
    public string LastError { get; private set; } = "";

    public string CurrentChannel { get; private set; } = "";
    /// <summary>要落位的管制频率，"" 表示未指定。</summary>
    public string Freq { get; private set; } = "";

    public MumbleClient(VoiceConfig cfg, X509Certificate2Collection ca, Action<string> log)
    {
        _cfg = cfg; _ca = ca; _log = log;
    }

    /// <summary>
    /// Returns true once the handshake is sent and the loops are running, not when the server
    /// accepts. Acceptance shows later through Ready and rejection through Rejected. Nothing is
    /// awaited, so the TLS connect blocks the caller.
    /// </summary>
    public async Task<bool> ConnectAsync(string? password = null)
    {
        try
        {
            _log($"语音连接 {_cfg.VoiceHost}:{_cfg.VoicePort} (TLS)");
            _ssl = TlsUtil.Connect(_cfg.VoiceHost, _cfg.VoicePort, null, _ca, false, _log, out _tcp);
            _log($"语音 TLS 已建立: {_ssl.SslProtocol}");

            // Version：客户端版本 1.4.0
            Send(MVersion, w => { w.Varint(1, 0x010400); w.Str(2, "1.4.0 RentatraPilot"); });
            // Authenticate
            Send(MAuthenticate, w =>
            {
                // Field 1 is the user name and field 2 the password; an explicit password argument
                // overrides the configured one.
                w.Str(1, _cfg.Callsign);
                w.Str(2, password ?? _cfg.Password ?? "");
            });

            // Must be set before the loops start, because each of them exits at once while it is
            // false.
            _running = true;
            _loop = Task.Run(ReadLoop);
            _pinger = Task.Run(PingLoop);
            return true;
        }
        catch (Exception ex)
        {
            _log($"语音连接失败: {ex.Message}");
            // Releases whatever parts of the connection were set up before the failure.
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Reads frames made of a 2-byte type and a 4-byte length, both big-endian, until the stream
    /// ends or something throws. An exception from Handle, such as a bad protobuf length, also ends
    /// the connection.
    /// </summary>
    private async Task ReadLoop()
    {
        var hdr = new byte[6];
        try
        {
            while (_running)
            {
                if (!ReadExact(hdr, 6)) break;
                int type = BE16(hdr, 0);
                int len = BE32(hdr, 2);
                var payload = ReadPayload(len);
                if (payload == null) break;
                Handle(type, payload);
            }
        }
        catch (Exception ex)
        {
            _log($"语音读取中断: {ex.Message}");
        }
        _running = false;
        _log("语音连接已断开");
    }

    /// <summary>按实际到达的字节分块读取消息体，内存随数据增长而不是按声明长度预分配。</summary>
    private byte[]? ReadPayload(int len)
    {
        // A declared length of 2^31 or more comes out negative from BE32 and is rejected here.
        if (len < 0) throw new InvalidDataException($"语音消息长度无效: {len}");
        if (len == 0) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        var chunk = new byte[Math.Min(len, 64 * 1024)];
        int remaining = len;
        while (remaining > 0)
        {
            int r = _ssl!.Read(chunk, 0, Math.Min(chunk.Length, remaining));
            // A stream that closes in the middle of a message returns null, which ReadLoop treats
            // as a disconnect.
            if (r <= 0) return null;
            ms.Write(chunk, 0, r);
            remaining -= r;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Loops because SslStream.Read may return fewer bytes than asked for; false means the peer
    /// closed before n bytes came.
    /// </summary>
    private bool ReadExact(byte[] buf, int n)
    {
        int off = 0;
        while (off < n)
        {
            int r = _ssl!.Read(buf, off, n - off);
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }

    private void Handle(int type, byte[] payload)
    {
        // UDPTunnel carries a raw audio packet, not protobuf, so it is not parsed as one.
        var r = new ProtoReader(type == MUdpTunnel ? Array.Empty<byte>() : payload);
        switch (type)
        {
            case MVersion:
                _log("语音版本协商完成");
                break;
            case MReject:
            {
                int rejectType = (int)r.Varint(1); string why = r.Str(2);
                Rejected = true;
                LastError = why;
                // Either matched wording is replaced by a message that names the callsign, so the
                // user sees why the login failed.
                if (why.Contains("already in use", StringComparison.OrdinalIgnoreCase) ||
                    why.Contains("已在使用", StringComparison.OrdinalIgnoreCase))
                    LastError = $"语音昵称 {_cfg.Callsign} 已在线（别处已用同一呼号登录语音）";
                _log($"语音被拒绝(type={rejectType}): {why}");
                // Stops ReadLoop after this frame, but the socket stays open until Disconnect.
                _running = false;
                break;
            }
            case MServerSync:
            {
                // Field 1 is the session id and field 3 the welcome text.
                Session = (int)r.Varint(1);
                Welcome = r.Str(3);
                _log($"语音登录成功 session={Session} 欢迎语: {Welcome}");
                // 服务器马上就会推一串频道注册，频道表没到之前不能落位。
                _ = Task.Run(async () =>
                {
                    await Task.Delay(800);      // 等频道状态包到齐
                    // JoinDefaultChannel calls SwitchChannel, which locks Channels again, and this
                    // works because C# locks are reentrant.
                    if (_running) lock (Channels) JoinDefaultChannel();
                });
                break;
            }
            case MChannelState:
            {
                uint id = (uint)r.Varint(1);
                string name = r.Str(3);
                // A message without a name leaves any stored name as it was, and entries are never
                // removed here.
                if (!string.IsNullOrEmpty(name))
                {
                    lock (Channels) Channels[id] = name;
                    _log($"频道 {id}: {name}");
                }
                break;
            }
            case MUserState:
            {
                uint session = (uint)r.Varint(1);
                string name = r.Str(3);
                // A name comes with a user new to this session, whose sequence starts again.
                if (!string.IsNullOrEmpty(name)) { Users[session] = name; _lastSeq.TryRemove(session, out _); }
                break;
            }
            case MCryptSetup:
            {
                var key = r.Bytes(1); var eiv = r.Bytes(2); var div = r.Bytes(3);
                // The key, encrypt IV and decrypt IV must all be present. StartAudio returns at
                // once when audio already runs, so a later CryptSetup only replaces the keys.
                if (key != null && eiv != null && div != null)
                {
                    _crypt.SetKey(key, eiv, div);
                    _log("语音加密参数已就绪（AES-128-OCB2），开始接音频");
                    StartAudio();
                }
                break;
            }
            case MUdpTunnel:
                // 服务器经 TCP 转发来的明文音频包（UDP 不通时走这里，TLS 已加密，不走 OCB）
                HandleAudioPacket(payload);
                break;
            default:
                // Only the first three unknown messages are logged, counted across all types
                // together.
                _unknownTypes++;
                if (_unknownTypes <= 3)
                    _log($"收到未处理语音包 type={type} len={payload.Length}（后续同类不再记录）");
                break;
        }
    }

    /// <summary>管制席位的呼号形如 ZUUU_TWR，落位时按这个取频道。</summary>
    private static bool IsAtcCallsign(string cs)
    {
        // Compares the text after the last underscore case-sensitively, so "ZUUU_TWR" gives true
        // while "_TWR" and "ZUUU_twr" give false.
        int underscore = cs.LastIndexOf('_');
        if (underscore <= 0) return false;
        string pos = cs[(underscore + 1)..];
        return pos is "TWR" or "GND" or "DEL" or "APP" or "DEP" or "CTR" or "SUP" or "OBS";
    }

    /// <summary>服务器下发的全部非空频道名（去首尾空格）。供"强制落位"按钮枚举。</summary>
    public string[] ChannelNames()
    {
        var list = new List<string>();
        lock (Channels) foreach (var kv in Channels)
            if (!string.IsNullOrWhiteSpace(kv.Value)) list.Add(kv.Value.Trim());
        return list.ToArray();
    }

    /// <summary>
    /// 切到指定语音频道。name 与服务器频道名（去首尾空格后）精确匹配。
    /// </summary>
    public bool SwitchChannel(string name)
    {
        if (Session < 0) { LastError = "语音还没登录"; return false; }
        if (Channels.Count == 0) { LastError = "频道表还没到"; return false; }

        uint target = uint.MaxValue;
        string? targetName = null;
        // Scans in ascending channel id, so when two channels trim to the same name the lower id
        // wins.
        lock (Channels) foreach (var kv in Channels)
        {
            if (kv.Value.Trim() == name) { target = kv.Key; targetName = kv.Value.Trim(); break; }
        }
        if (target == uint.MaxValue)
        {
            LastError = $"语音频道「{name}」不存在（该席位未开席）";
            _log(LastError);
            return false;
        }
        if (targetName == CurrentChannel) return true;      // 已经在那儿了

        // Field 1 carries our session and field 5 the channel id. CurrentChannel is set at once,
        // without waiting for the server to confirm the move.
        Send(MUserState, w => { w.Varint(1, (ulong)Session); w.Varint(5, target); });
        CurrentChannel = targetName!;
        _log($"语音加入频道「{targetName}」(id={target})");
        return true;
    }

    /// <summary>
    /// 按频率切到对应频道（如 "118.700"）。
    /// 只认频道名末尾的 " 频点"，不认频道名其他部分。
    /// </summary>
    public bool SwitchToFreq(string freq)
    {
        string f = freq?.Trim() ?? "";
        if (f.Length == 0) return false;
        // Freq is stored before any check, so a request made before the channel list arrives is
        // picked up later by JoinDefaultChannel.
        Freq = f;
        if (Channels.Count == 0) { LastError = "频道表还没到"; return false; }

        lock (Channels) foreach (var kv in Channels)
        {
            string ch = kv.Value.Trim();
            // A space must come before the frequency: for "118.700", "ZUUU_TWR 118.700" matches
            // but "ZUUU_TWR 1118.700" does not.
            if (ch.EndsWith(" " + f, StringComparison.Ordinal))
                return SwitchChannel(ch);
        }
        LastError = $"没有席位在用 {f}（该频率暂无管制开席）";
        _log(LastError);
        return false;
    }

    /// <summary>回退到名为"大厅"的频道。</summary>
    public bool FallbackToLobby() => SwitchChannel("大厅");

    /// <summary>
    /// 登录后落位。优先级：管制席位专属频道 > 管制频率 > 大厅。
    /// </summary>
    private void JoinDefaultChannel()
    {
        // Called from the ServerSync task while it holds the Channels lock, so the loop over
        // Channels below is already covered.
        if (Session < 0) return;
        if (Channels.Count == 0) { _log("频道表还没到，暂不落位"); return; }

        string cs = (_cfg.Callsign ?? "").ToUpperInvariant();

        // 1. 管制席位（呼号 _TWR/_GND/...）：找它自己的专属频道
        if (IsAtcCallsign(cs))
        {
            foreach (var kv in Channels)
            {
                var ch = kv.Value.Trim();
                // Matches a channel named by the callsign plus a space, such as "ZUUU_TWR
                // 118.700". A controller with no such channel is not sent to the lobby.
                if (ch.StartsWith(cs + " ", StringComparison.Ordinal))
                {
                    SwitchChannel(ch);
                    return;
                }
            }
            _log($"管制席位 {cs} 没有对应语音频道，留在 Root");
            return;
        }

        // 2. 按频率：只认频点
        if (Freq.Length > 0 && SwitchToFreq(Freq)) return;

        // 3. 大厅
        SwitchChannel("大厅");
    }

    /// <summary>
    /// Runs once per connection, because Voice is cleared only by Disconnect or a failed start.
    /// </summary>
    private void StartAudio()
    {
        if (Voice != null) return;

        // 先验证本机能不能正确加密出服务器期望的字节，自检不过就不开音频。
        var selfTestError = MumbleCrypt.SelfTest();
        if (selfTestError != null) { _log($"语音加密自检失败（{selfTestError}），音频不启用"); return; }

        Voice = new VoiceEngine(_log);
        if (!Voice.Start()) { Voice = null; return; }
        // Subscribed only after Start succeeds, so captured frames reach SendAudioFrame only while
        // audio runs.
        Voice.OnFrame += SendAudioFrame;
        _log($"语音音频就绪：麦克风 {(Voice.MicOk ? "开" : "关")} / 扬声器 {(Voice.SpkOk ? "开" : "关")}（按住 PTT 键说话）");

        // UDP 通道：发到同一端口；失败则退回 TCP 隧道（UDPTunnel 消息）
        try
        {
            _udp = new UdpClient();
            _udp.Connect(_cfg.VoiceHost, _cfg.VoicePort);
            // The timeout makes Receive wake regularly, so UdpLoop sees _running go false within
            // about 1.5 s.
            _udp.Client.ReceiveTimeout = 1500;
            _ = Task.Run(UdpLoop);
            _ = Task.Run(UdpPingLoop);
            _log($"语音 UDP 通道 {_cfg.VoiceHost}:{_cfg.VoicePort}");
        }
        catch (Exception ex)
        {
            _log($"语音 UDP 建立失败，改用 TCP 隧道收发音频: {ex.Message}");
            _udp = null;
        }
    }

    /// <summary>UDP 收包环：解密后复用 TCP 的音频处理（包内自带 session）</summary>
    private void UdpLoop()
    {
        var ep = new IPEndPoint(IPAddress.Any, 0);
        while (_running && _udp != null)
        {
            byte[]? pkt;
            try { pkt = _udp.Receive(ref ep); }
            catch (SocketException) { continue; }      // 包丢弃也正常
            catch { break; }
            if (pkt == null || pkt.Length == 0) continue;

            var plain = _crypt.Decrypt(pkt, -1);
            if (plain == null)
            {
                _udpBad++;
                // Logs the first three failures and then every hundredth, so a key mismatch does
                // not flood the log.
                if (_udpBad <= 3 || _udpBad % 100 == 0)
                    _log($"语音 UDP 包解密失败 {_udpBad} 个（密钥/IV 可能不同步）");
                continue;
            }
            if (plain.Length == 0) continue;

            // The top three bits of the first byte give the packet type: 4 is Opus audio and 1 is
            // the ping echo.
            int hdr = plain[0] >> 5;
            if (hdr == 4) { HandleAudioPacket(plain); continue; }   // 语音包
            if (hdr == 1 && !_udpPingSeen)
            {
                _udpPingSeen = true;
                _log("语音 UDP 已连通（收到服务器回 ping）");
            }
            // 其他类型忽略
        }
    }

    /// <summary>UDP 心跳：维持 NAT 穿孔 + 告诉服务器 UDP 通道可用</summary>
    private void UdpPingLoop()
    {
        while (_running && _udp != null)
        {
            try
            {
                var ms = new MemoryStream();
                ms.WriteByte(1 << 5);                                   // 类型1，客户端 ping 直接发 id
                // Milliseconds modulo 100000 stay below 2^17, so WriteVarint needs at most three
                // bytes.
                WriteVarint(ms, (ulong)(DateTime.UtcNow.Ticks / 10000 % 100000));
                var pkt = _crypt.Encrypt(ms.ToArray());
                _udp.Send(pkt, pkt.Length);
            }
            catch { /* 网络抖动不阻塞 */ }
            // Sleeps 5 s in 200 ms steps so a stop is noticed quickly.
            for (int i = 0; i < 25 && _running; i++) Thread.Sleep(200);
        }
    }

    /// <summary>接收音频包：包内有 session，客户端按 session 混合到扬声器</summary>
    private void HandleAudioPacket(byte[] plain)
    {
        try
        {
            int pos = 0;
            if (plain.Length < 2) return;
            int hdr = plain[pos++];
            if (hdr >> 5 != 4) return;                                  // 类型4=Opus
            uint sess = (uint)ReadVarint(plain, ref pos);
            uint seq = (uint)ReadVarint(plain, ref pos);
            // A step back of half the 16-bit sequence space or more is the sender wrapping to 0.
            if (_lastSeq.TryGetValue(sess, out uint last) && seq <= last && last - seq < 0x8000)
                return;                                                 // 旧包/乱序
            // With last at 100, seq 98 or 100 is dropped and 101 kept. With last at 65534, seq 2
            // passes, because the gap of 65532 is at least 0x8000.
            _lastSeq[sess] = seq;

            // 一包可含多帧，直到 terminator 位
            int frames = 0;
            while (pos < plain.Length)
            {
                // Each frame header holds the length in its low 13 bits and the terminator in bit
                // 13. A zero or overlong length ends the loop, and frames already played stay
                // played.
                uint h = (uint)ReadVarint(plain, ref pos);
                bool term = (h & 0x2000) != 0;
                int flen = (int)(h & 0x1FFF);
                if (flen <= 0 || pos + flen > plain.Length) break;
                var opus = new byte[flen];
                Array.Copy(plain, pos, opus, 0, flen);
                pos += flen;
                Voice?.PlayOpus(opus);
                frames++;
                if (term) break;
            }
            if (frames > 0)
            {
                _framesRecv += frames;
                if (_framesRecv <= 5 || _framesRecv % 50 == 0)
                    _log($"语音接收：已收到 {_framesRecv} 帧（session {sess}）");
            }
        }
        catch { /* 坏包静默跳过 */ }
    }

    /// <summary>PTT 一帧 → Opus 打包 → UDP 加密发送（失败降级 TCP 隧道）</summary>
    private void SendAudioFrame(byte[] opus)
    {
        // Nothing is sent before keys arrive and the session is known, and empty frames are
        // skipped.
        if (!_crypt.Ready || Session < 0 || opus == null || opus.Length == 0) return;

        byte[] payload;
        try
        {
            payload = BuildAudio(opus);
        }
        catch { return; }

        // UDP is used only once the server has answered a UDP ping, as a dropped send does not
        // fail. _udpFail is never reset, so after 8 failed sends every later frame of this client
        // goes through the TCP tunnel.
        if (_udp != null && _udpPingSeen && _udpFail < 8)
        {
            try
            {
                var pkt = _crypt.Encrypt(payload);
                _udp.Send(pkt, pkt.Length);
                return;
            }
            catch
            {
                _udpFail++;
                if (_udpFail == 8) _log("语音 UDP 连续失败，改用 TCP 隧道发送");
            }
        }
        // TCP 隧道兜底
        try { SendRaw(MUdpTunnel, payload); }
        catch { /* 丢这一帧即可 */ }
    }

    /// <summary>
    /// 构建 Mumble 音频包：
    ///   1字节类型标志(0x80=Opus + 目标)，varint 序号，varint(长度|0x2000终止位)，数据。
    /// 序号以 10ms 为单位计数（不是帧数）。
    /// </summary>
    private byte[] BuildAudio(byte[] opus)
    {
        var ms = new MemoryStream();
        // 0x80 puts type 4 in the top three bits, and the low five bits hold the target.
        ms.WriteByte((byte)(0x80 | (LoopbackTest ? 31 : 0)));     // Opus 类型 + 目标(31=回环测试)
        // Advances by 2 per frame and wraps at 16 bits, so the first frame carries 2 and 65534 is
        // followed by 0.
        _seq = (_seq + 2) & 0xFFFF;
        WriteVarint(ms, (ulong)_seq);
        // The frame length must fit the low 13 bits, because HandleAudioPacket reads it back with
        // the mask 0x1FFF.
        WriteVarint(ms, (ulong)(opus.Length | 0x2000));   // 0x2000 = terminator
        ms.Write(opus, 0, opus.Length);
        return ms.ToArray();
    }

    // Mumble 变长整数（low-level，非 protobuf 内部 varint）
    private static void WriteVarint(Stream s, ulong v)
    {
        // Prefix bits in the first byte give the size: 0 for one byte, 10 for two, 110 for three,
        // 1110 for four, and 0xF0 followed by four raw bytes. For example, 300 (0x12C) becomes
        // 0x81 0x2C.
        if (v < 0x80) { s.WriteByte((byte)v); return; }
        if (v < 0x4000) { s.WriteByte((byte)((v >> 8) | 0x80)); s.WriteByte((byte)(v & 0xFF)); return; }
        if (v < 0x200000) { s.WriteByte((byte)((v >> 16) | 0xC0)); s.WriteByte((byte)((v >> 8) & 0xFF)); s.WriteByte((byte)(v & 0xFF)); return; }
        if (v < 0x10000000) { s.WriteByte((byte)((v >> 24) | 0xE0)); s.WriteByte((byte)((v >> 16) & 0xFF)); s.WriteByte((byte)((v >> 8) & 0xFF)); s.WriteByte((byte)(v & 0xFF)); return; }
        // Values of 2^28 or more keep only their low 32 bits.
        s.WriteByte(0xF0);
        s.WriteByte((byte)((v >> 24) & 0xFF)); s.WriteByte((byte)((v >> 16) & 0xFF));
        s.WriteByte((byte)((v >> 8) & 0xFF)); s.WriteByte((byte)(v & 0xFF));
    }

    /// <summary>
    /// Mirrors WriteVarint. Bytes missing at the end of the buffer read as 0, and every first byte
    /// of the form 1111xxxx is taken as the four-byte form.
    /// </summary>
    private static ulong ReadVarint(byte[] b, ref int i)
    {
        if (i >= b.Length) return 0;
        byte first = b[i++];
        ulong val = 0;
        if ((first & 0x80) == 0) return (ulong)(first & 0x7F);              // 0x7f
        if ((first & 0xC0) == 0x80) { val = (ulong)(first & 0x3F) << 8; if (i < b.Length) val |= b[i++]; return val; }   // 0x3fff
        if ((first & 0xF0) == 0xF0) { for (int k = 0; k < 4; k++) val = (val << 8) | (i < b.Length ? b[i++] : 0u); return val; }  // 32-bit
        if ((first & 0xE0) == 0xC0) { val = (ulong)(first & 0x1F) << 16; for (int k = 0; k < 2; k++) val = (val << 8) | (i < b.Length ? b[i++] : 0u); return val; }  // 0x1fffff
        if ((first & 0xF0) == 0xE0) { val = (ulong)(first & 0x0F) << 24; for (int k = 0; k < 3; k++) val = (val << 8) | (i < b.Length ? b[i++] : 0u); return val; } // 0xfffffff
        return 0;
    }

    /// <summary>
    /// Sends a Ping carrying the tick count every 5 s while _running holds; send errors are
    /// swallowed.
    /// </summary>
    private void PingLoop()
    {
        while (_running)
        {
            Thread.Sleep(5000);
            if (!_running) break;
            try
            {
                Send(MPing, w => w.Varint(1, (ulong)Environment.TickCount64));
            }
            catch { /* 网络抖动 ping 失败不阻塞 */ }
        }
    }

    private void Send(int type, Action<ProtoWriter> build)
    {
        var w = new ProtoWriter();
        build(w);
        SendRaw(type, w.ToArray());
    }

    /// <summary>
    /// The whole frame is built first and written in one call under lock(this), so pings, tunneled
    /// audio and channel moves from different threads never interleave on the stream.
    /// </summary>
    private void SendRaw(int type, byte[] body)
    {
        var hdr = new byte[6];
        hdr[0] = (byte)(type >> 8); hdr[1] = (byte)type;
        hdr[2] = (byte)(body.Length >> 24); hdr[3] = (byte)(body.Length >> 16);
        hdr[4] = (byte)(body.Length >> 8); hdr[5] = (byte)body.Length;
        var buf = new byte[6 + body.Length];
        Buffer.BlockCopy(hdr, 0, buf, 0, 6);
        Buffer.BlockCopy(body, 0, buf, 6, body.Length);
        lock (this)
        {
            var ssl = _ssl;
            if (ssl == null) return;                 // 已断开：直接丢弃
            ssl.Write(buf, 0, buf.Length);
        }
    }

    private static int BE32(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    private static int BE16(byte[] b, int o) => (b[o] << 8) | b[o + 1];

    /// <summary>
    /// Clears _running first so the loops stop, then closes UDP and TLS, which also ends any
    /// blocked Read or Receive. Each step catches its own exception, so the later resources are
    /// still released.
    /// </summary>
    public void Disconnect()
    {
        _running = false;
        try { Voice?.Stop(); } catch { }
        Voice = null;
        try { _udp?.Close(); } catch { }
        _udp = null;
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        _ssl = null; _tcp = null;
    }
}
