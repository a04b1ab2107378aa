/*
 * A WebClient that applies a per-request timeout, a versioned User-Agent, and the system proxy
 * with default credentials. The constructor also widens the process-wide ServicePointManager TLS
 * setting before any request, so creating one client affects every connection in the process that
 * uses that setting.
 */
using System;
using System.Net;

namespace App.Geometry
{
    internal class TimeoutWebClient : WebClient
    {
        private readonly int _timeoutMs;

        public TimeoutWebClient(int timeoutMs)
        {
            _timeoutMs = timeoutMs;

            // 🔥 บังคับ TLS 1.2 + 1.3
            EnsureModernTls();

            // If setting the header fails, the error is ignored and the client is still
            // constructed.
            try
            {
                // ตั้ง User-Agent
                Headers[HttpRequestHeader.UserAgent] = "QUANOVIO-R2026/" + AppVersion.Version;
            }
            catch { }

            try
            {
                // 🔥 บังคับใช้ proxy ของเครื่อง (ช่วย Zscaler เต็ม ๆ)
                var proxy = WebRequest.GetSystemWebProxy();
                if (proxy != null)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    // The proxy is replaced only when a system proxy was obtained; otherwise
                    // WebClient keeps its default.
                    Proxy = proxy;
                }
            }
            catch { }
        }

        private static void EnsureModernTls()
        {
            try
            {
#pragma warning disable CS0618
                var current = ServicePointManager.SecurityProtocol;

                // Flags are added only when TLS 1.2 is absent, and they are OR-ed onto the current
                // value. For example, SystemDefault (0) becomes Tls12|Tls13, while a value that
                // already includes Tls12 is left as it is.
                if ((current & SecurityProtocolType.Tls12) == 0)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol =
                            current | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    }
                    catch
                    {
                        // บางเครื่อง/บาง OS ที่ไม่มี Tls13 enum จะ throw → fallback ไป Tls12 อย่างเดียว
                        ServicePointManager.SecurityProtocol =
                            current | SecurityProtocolType.Tls12;
                    }
                }
#pragma warning restore CS0618
            }
            catch
            {
                // ignore
            }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);
            // The timeout is in milliseconds and applies to each request this client creates; a
            // null request is passed through unchanged.
            if (req != null)
                req.Timeout = _timeoutMs;
            return req;
        }
    }
}
