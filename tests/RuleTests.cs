/*
 * Checks the building blocks that the voice client relies on, one isolated fact per test:
 * MumbleCrypt packet sealing between a mirrored sender and receiver, ProtoWriter/ProtoReader round
 * trips, DnsResolver literal and localhost handling, and Dpapi protect/unprotect. TlsUtilTests
 * connects to the shared "voice" collection server to check that only the loaded CA is trusted.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Rentatra.Client.Shared.Tests;

/// <summary>The rules under the voice jobs: OCB2 crypto, protobuf, DNS and DPAPI.</summary>
public class RuleTests
{
    /// <summary>
    /// Fixed non-zero key and IVs, so every run sees the same packets.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(0, 16).Select(i => (byte)(i * 7)).ToArray();
    private static readonly byte[] ClientIv = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] ServerIv = Enumerable.Range(101, 16).Select(i => (byte)i).ToArray();

    [Fact]
    public void MumbleCrypt_DecryptsInOrderAndLate_RefusesReplayAndForgery()
    {
        Assert.Null(MumbleCrypt.SelfTest());
        var sender = new MumbleCrypt();
        var receiver = new MumbleCrypt();
        // The two ends take the IVs in mirrored positions, which pairs the sender's encrypt side
        // with the receiver's decrypt side.
        sender.SetKey(Key, ClientIv, ServerIv);
        receiver.SetKey(Key, ServerIv, ClientIv);
        var plain = Enumerable.Range(0, 4).Select(i => Enumerable.Repeat((byte)(0x80 + i), 37).ToArray()).ToArray();
        var packets = plain.Select(sender.Encrypt).ToArray();

        Assert.Equal(plain[0], receiver.Decrypt(packets[0]));
        // A packet that has already been accepted comes back as null the second time.
        Assert.Null(receiver.Decrypt(packets[0]));

        Assert.Equal(plain[2], receiver.Decrypt(packets[2]));
        // Packet 2 arrives before packet 1, so packet 1 is late; the snapshot shows that accepting
        // it leaves DecryptIv where packet 2 put it.
        var iv = (byte[])receiver.DecryptIv.Clone();
        Assert.Equal(plain[1], receiver.Decrypt(packets[1]));
        Assert.Equal(iv, receiver.DecryptIv);
        Assert.Null(receiver.Decrypt(packets[1]));

        // Flipping one bit of a sealed packet must make Decrypt refuse it rather than return
        // altered plaintext.
        packets[3][2] ^= 1;
        Assert.Null(receiver.Decrypt(packets[3]));
    }

    [Fact]
    public void Proto_RoundTripsFields_KeepsFirstRepeat_RefusesOverlongLength()
    {
        var w = new ProtoWriter();
        w.Varint(1, 300);
        w.Str(3, "欢迎 ZUUU");
        // A second value for field 1; reading field 1 must still give the first one, 300.
        w.Varint(1, 7);
        var r = new ProtoReader(w.ToArray());
        Assert.Equal(300UL, r.Varint(1));
        Assert.Equal("欢迎 ZUUU", r.Str(3));

        // 0x1A is field 3 with the length-delimited wire type, and it claims 5 bytes where only 1
        // follows, so the constructor itself must throw.
        Assert.Throws<InvalidDataException>(() => new ProtoReader(new byte[] { 0x1A, 0x05, 0x41 }));
    }

    [Fact]
    public void DnsResolver_ReturnsLiteralsResolvesLocalhostRefusesEmpty()
    {
        Assert.Equal("10.1.2.3", DnsResolver.Resolve("10.1.2.3"));
        Assert.StartsWith("127.", DnsResolver.Resolve("localhost"));
        Assert.Throws<ArgumentException>(() => DnsResolver.Resolve(""));
    }

    [Fact]
    public void Dpapi_RoundTripsForCurrentUser_RefusesInvalidBlob()
    {
        string secret = Dpapi.Protect("管制密码");
        Assert.NotEqual("管制密码", secret);
        Assert.Equal("管制密码", Dpapi.Unprotect(secret));

        var changed = Convert.FromBase64String(secret);
        changed[^1] ^= 1;
        // A corrupted blob and a non-base64 string both come back as "", not as an exception.
        Assert.Equal("", Dpapi.Unprotect(Convert.ToBase64String(changed)));
        Assert.Equal("", Dpapi.Unprotect("not base64"));
    }
}

/// <summary>TlsUtil against the voice server of stubs/.</summary>
[Collection("voice")]
public class TlsUtilTests(VoiceServer server)
{
    [Fact]
    public void LoadCa_ReadsPem_ConnectTrustsOnlyThatCa()
    {
        var ca = TlsUtil.LoadCa(server.CaFile);
        // The PEM file holds exactly one certificate, and it is the test CA.
        Assert.Equal("CN=Rentatra Test CA", Assert.Single(ca).Subject);

        using (var ssl = TlsUtil.Connect("localhost", VoiceServer.Port, "", ca, false, _ => { }, out var tcp))
        using (tcp)
            Assert.True(ssl.IsAuthenticated);

        // If Connect assigns the TcpClient before it throws, refused holds it and is disposed; if
        // not, ?. skips the null.
        TcpClient? refused = null;
        Assert.Throws<AuthenticationException>(() =>
            TlsUtil.Connect("localhost", VoiceServer.Port, "", new X509Certificate2Collection(), false, _ => { }, out refused));
        refused?.Dispose();
    }
}
