/*
 * Drives real voice clients against the shared "voice" collection server. server.Seated returns a
 * logged-in client, and server.Connect a client that may still be rejected. The tests check where
 * login seats a client, how switching by name, by frequency and to the lobby moves it, and the
 * LastError text after a refusal. Each test disconnects its clients in finally, so none stay on
 * the server shared with later tests.
 */
using Xunit;

namespace Rentatra.Client.Shared.Tests;

/// <summary>Login, seating, switching and refusal against the voice server of stubs/.</summary>
[Collection("voice")]
public class VoiceJobTests(VoiceServer server)
{
    [Fact]
    public void Login_SeatsByFrequencyAtcCallsignOrLobby()
    {
        // A frequency puts the pilot in the channel that ends with it, an ATC callsign puts the
        // client in its own channel, and a callsign with neither puts it in the lobby.
        var pilot = server.Seated("CCA101", "118.700");
        var atc = server.Seated("ZUUU_APP");
        var lobby = server.Seated("CES202");
        try
        {
            Assert.True(pilot.Ready);
            Assert.Equal(VoiceServer.WelcomeText, pilot.Welcome);
            // Subset allows other channels to exist on the server.
            Assert.Subset(new HashSet<string>(pilot.ChannelNames()), new HashSet<string> { "大厅", "ZUUU_TWR 118.700", "ZUUU_APP 119.950" });
            Assert.Equal("ZUUU_TWR 118.700", pilot.CurrentChannel);
            Assert.Equal("ZUUU_APP 119.950", atc.CurrentChannel);
            Assert.Equal("大厅", lobby.CurrentChannel);
        }
        finally { pilot.Disconnect(); atc.Disconnect(); lobby.Disconnect(); }
    }

    [Fact]
    public void Switching_ByNameFrequencyAndLobby_RefusesUnknownTargets()
    {
        var client = server.Seated("CSN303");
        try
        {
            Assert.True(client.SwitchChannel("ZUUU_APP 119.950"));
            Assert.Equal("ZUUU_APP 119.950", client.CurrentChannel);
            Assert.True(client.SwitchToFreq("118.700"));
            Assert.Equal("ZUUU_TWR 118.700", client.CurrentChannel);
            Assert.True(client.FallbackToLobby());
            Assert.Equal("大厅", client.CurrentChannel);

            Assert.False(client.SwitchChannel("ZUUU_CTR 125.000"));
            Assert.Equal("语音频道「ZUUU_CTR 125.000」不存在（该席位未开席）", client.LastError);
            // "118.70" is not a space-separated suffix of "ZUUU_TWR 118.700".
            Assert.False(client.SwitchToFreq("118.70"));
            Assert.Equal("没有席位在用 118.70（该频率暂无管制开席）", client.LastError);
            // Both refused switches leave the client in the lobby it was already in.
            Assert.Equal("大厅", client.CurrentChannel);
        }
        finally { client.Disconnect(); }
    }

    [Fact]
    public void Login_WithWrongPassword_IsRejectedWithServerReason()
    {
        // Connect, not Seated, because this login is expected to fail and never become Ready.
        var client = server.Connect("CHH404", password: "wrong");
        try
        {
            // The rejection arrives asynchronously, so the test polls until Rejected is set.
            VoiceServer.WaitFor(() => client.Rejected, "拒绝");
            Assert.False(client.Ready);
            // LastError carries the server's own reason, which names the password.
            Assert.Contains("password", client.LastError, StringComparison.OrdinalIgnoreCase);
        }
        finally { client.Disconnect(); }
    }
}
