using System.Net;
using System.Net.Sockets;
using Concentus;
using Concentus.Enums;
using Xunit;

namespace Rentatra.Client.Shared.Tests;

/// <summary>Voice between clients of the voice server of stubs/, on the audio device stand-ins.</summary>
[Collection("voice")]
public class AudioTests(VoiceServer server)
{
    private MumbleClient WithVoice(string callsign, int port = VoiceServer.Port)
    {
        var client = server.Connect(callsign, "119.950", port: port);
        VoiceServer.WaitFor(() => client.CurrentChannel.Length > 0 && client.Voice != null, callsign + " 音频就绪");
        return client;
    }

    [Fact]
    public void Hear_TestToneOfAnotherClientArrives()
    {
        var speaker = WithVoice("CCA501");
        var listener = WithVoice("CCA502");
        try
        {
            speaker.Voice!.SendTestTone();
            VoiceServer.WaitFor(() => listener.Voice!.RecvFrames > 0, "收到测试音");
        }
        finally { speaker.Disconnect(); listener.Disconnect(); }
    }

    [Fact]
    public void Hear_AfterSpeakersSequenceWrapsToZero()
    {
        var speaker = WithVoice("CCA511");
        var listener = WithVoice("CCA512");
        try
        {
            // 32768 frames of 20 ms are a little under 11 minutes: the last one's sequence is 0.
            speaker.Voice!.SendTestTone(32768 * VoiceEngine.FrameMs);
            VoiceServer.WaitFor(() => listener.Voice!.RecvFrames > 0, "收到长测试音");
            Thread.Sleep(500);
            long heard = listener.Voice!.RecvFrames;
            // The server holds back a speaker over its bandwidth for a few seconds, so tones go out
            // until one is heard.
            int polls = 0;
            VoiceServer.WaitFor(() =>
            {
                if (polls++ % 20 == 0) speaker.Voice.SendTestTone();
                return listener.Voice.RecvFrames > heard;
            }, "序号回绕后收到测试音");
        }
        finally { speaker.Disconnect(); listener.Disconnect(); }
    }

    [Fact]
    public void Hear_DecodesPacketLongerThanOneFrame()
    {
        var voice = new VoiceEngine(_ => { });
        Assert.True(voice.Start());
        try
        {
            // A sender may put up to 60 ms of speech in one Opus packet.
            var encoder = OpusCodecFactory.CreateEncoder(VoiceEngine.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP, null);
            var packet = new byte[512];
            int len = encoder.Encode(new short[3 * VoiceEngine.FrameSamples], 3 * VoiceEngine.FrameSamples, packet, packet.Length);
            voice.PlayOpus(packet[..len]);
            Assert.Equal(1, voice.RecvFrames);
        }
        finally { voice.Stop(); }
    }

    [Fact]
    public void Talk_SendsOnlyWhileTalking()
    {
        var speaker = WithVoice("CCA601");
        var listener = WithVoice("CCA602");
        try
        {
            Thread.Sleep(300);
            Assert.Equal(0, speaker.Voice!.SentFrames);

            speaker.Voice.Talking = true;
            VoiceServer.WaitFor(() => listener.Voice!.RecvFrames > 0, "收到通话");
            Assert.True(speaker.Voice.SentFrames > 0);
        }
        finally { speaker.Disconnect(); listener.Disconnect(); }
    }

    [Fact]
    public void LoopbackTest_ReturnsOwnToneFromServer()
    {
        var client = WithVoice("CCA701");
        try
        {
            client.LoopbackTest = true;
            client.Voice!.SendTestTone();
            VoiceServer.WaitFor(() => client.Voice.RecvFrames > 0, "回环测试音");
        }
        finally { client.Disconnect(); }
    }

    [Fact]
    public void Hear_ThroughTlsTunnel_WhenUdpIsSilentlyDropped()
    {
        // A plain TCP relay on another port, and on that port a UDP socket that takes the client's
        // UDP and answers nothing, as a firewall that drops it would. Once the client's own voice
        // goes through the tunnel, the server sends it voice that way too.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        using var dropped = new UdpClient(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)relay.LocalEndpoint).Port));
        _ = Task.Run(async () =>
        {
            using var inner = await relay.AcceptTcpClientAsync();
            using var outer = new TcpClient("127.0.0.1", VoiceServer.Port);
            await Task.WhenAny(inner.GetStream().CopyToAsync(outer.GetStream()), outer.GetStream().CopyToAsync(inner.GetStream()));
        });
        var tunnelled = WithVoice("CCA801", ((IPEndPoint)relay.LocalEndpoint).Port);
        var speaker = WithVoice("CCA802");
        try
        {
            tunnelled.Voice!.SendTestTone();
            VoiceServer.WaitFor(() => speaker.Voice!.RecvFrames > 0, "隧道发出测试音");
            speaker.Voice!.SendTestTone();
            VoiceServer.WaitFor(() => tunnelled.Voice.RecvFrames > 0, "隧道收到测试音");
        }
        finally { speaker.Disconnect(); tunnelled.Disconnect(); relay.Stop(); }
    }
}
