/*
 * Opens a TLS 1.2 or 1.3 client connection. The server certificate is accepted through the system
 * trust store, through a private CA bundle, or, when configured, through a name match alone.
 * LoadCa builds the root collection that Connect's validation callback uses. Connect opens the TCP
 * socket, wraps it in SslStream and completes the handshake before returning both streams to the
 * caller.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Rentatra.Client.Shared
{
    public static class TlsUtil
    {
        // 优先读外部 rentatra-ca.crt（私钥 .key 与 CA 证书解耦，勿把 key 打进程序）；
        // 找不到再退回 DLL 内嵌资源。
        public static X509Certificate2Collection LoadCa(string path)
        {
            var col = new X509Certificate2Collection();
            string file = string.IsNullOrEmpty(path) ? "rentatra-ca.crt" : path;
            // Relative names are resolved against the application base directory; Path.Combine
            // returns an absolute path unchanged.
            string local = Path.Combine(AppContext.BaseDirectory, file);
            if (File.Exists(local))
            {
                col.ImportFromPem(File.ReadAllText(local).AsSpan());
                // A file that yields no certificates falls through to the embedded copy.
                if (col.Count > 0) return col;
            }
            var asm = typeof(TlsUtil).Assembly;
            // The fallback matches resources by the fixed default file name, whatever path was
            // given, and stops at the first match. If nothing matches, the collection comes back
            // empty.
            foreach (var n in asm.GetManifestResourceNames())
            {
                if (!n.EndsWith("rentatra-ca.crt", StringComparison.OrdinalIgnoreCase)) continue;
                using var s = asm.GetManifestResourceStream(n);
                if (s == null) continue;
                using var sr = new StreamReader(s);
                col.ImportFromPem(sr.ReadToEnd().AsSpan());
                break;
            }
            return col;
        }

        public static SslStream Connect(string host, int port, string connectIp, X509Certificate2Collection roots, bool allowSelfSigned, Action<string> log, out TcpClient tcp)
        {
            // An explicit connectIp skips the lookup; TargetHost below stays host, so the name
            // check still uses the host name.
            string ip = string.IsNullOrWhiteSpace(connectIp) ? DnsResolver.Resolve(host, log) : connectIp;
            tcp = new TcpClient();
            tcp.Connect(ip, port);
            // leaveInnerStreamOpen is false, so disposing the SslStream also closes the TCP
            // network stream. The callback tries the system chain, then the custom roots, then the
            // self-signed allowance.
            var ssl = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) =>
            {
                var c2 = cert as X509Certificate2; string subj = c2?.Subject ?? "(none)"; string iss = c2?.Issuer ?? "(none)";
                log?.Invoke("证书: " + subj + " / 签发者 " + iss);
                // Both fallback paths require nameOk, so a certificate with a mismatched name is
                // always rejected.
                bool nameOk = !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
                if (errors == SslPolicyErrors.None) { log?.Invoke("证书校验: 系统信任链通过（域名匹配）"); return true; }
                if (roots != null && roots.Count > 0 && c2 != null)
                {
                    using var c = new X509Chain();
                    // The chain is built only against the supplied roots, with revocation checks
                    // turned off.
                    c.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    c.ChainPolicy.CustomTrustStore.AddRange(roots);
                    c.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    bool ok = c.Build(c2);
                    log?.Invoke("CA 校验: " + (ok ? "通过" : "失败 " + string.Join(";", ChainErrors(c))));
                    if (ok && nameOk) return true;
                }
                if (allowSelfSigned && nameOk) { log?.Invoke("警告: 按配置放行了未受信证书（仅内网调试用，生产应换成 *.rentatra.com 证书）"); return true; }
                log?.Invoke("证书校验未通过: " + errors);
                return false;
            });
            // AuthenticateAsClient throws if the callback returns false; on success the caller
            // owns both ssl and tcp.
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            return ssl;
        }
        /// <summary>
        /// Lazily yields chain-level statuses first and then the status of each element, labelled
        /// with its subject.
        /// </summary>
        private static IEnumerable<string> ChainErrors(X509Chain c)
        {
            foreach (var st in c.ChainStatus) yield return st.Status + "/" + st.StatusInformation.Trim();
            foreach (var el in c.ChainElements)
                foreach (var st in el.ChainElementStatus)
                    yield return el.Certificate.Subject + ":" + st.Status;
        }
    }
}
