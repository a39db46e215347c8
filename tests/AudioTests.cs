using System.Net;
using System.Net.Sockets;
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
    public void Hear_ThroughTlsTunnel_WhenUdpCannotReachServer()
    {
        // A plain TCP relay on another port: the client's UDP goes there, where nothing listens.
        // Once its own voice falls back to the tunnel, the server sends it voice that way too.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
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
            // The receive loop and the sender race for each refused send, so tones go out until a
            // refused send has put its frame through the tunnel.
            int polls = 0;
            VoiceServer.WaitFor(() =>
            {
                if (polls++ % 10 == 0) tunnelled.Voice!.SendTestTone();
                return speaker.Voice!.RecvFrames > 0;
            }, "隧道发出测试音");
            speaker.Voice!.SendTestTone();
            VoiceServer.WaitFor(() => tunnelled.Voice.RecvFrames > 0, "隧道收到测试音");
        }
        finally { speaker.Disconnect(); tunnelled.Disconnect(); relay.Stop(); }
    }
}
