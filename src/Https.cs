/*
 * Sends one HTTP/1.1 POST over TLS on a raw TcpClient and returns the reply body as text. Post
 * resolves the host and tries each address in turn, each with its own connect timeout. It hands
 * the first open socket to Exchange, which performs the TLS handshake and writes the request.
 * Exchange then lets ReadResponse collect and unpack the reply. Network failures reach the caller
 * as a NetException labelled with a NetFailure kind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace RenlaNix
{
    // A web link spoken directly over TLS, without a .NET HTTP stack.
    // This client owns every timeout in the chain. It tries each address
    // in turn at the connect, IPv4 first. It hands back plain answers or a
    // labelled failure.
    internal static class Https
    {
        /// <summary>
        /// The connect wait applies to each address separately, so a host with three unreachable
        /// addresses can take up to 18 s before failing.
        /// </summary>
        private const int ConnectTimeoutMs = 6000;
        /// <summary>
        /// Applies to each send and receive call on the socket separately, not to the whole
        /// exchange.
        /// </summary>
        private const int ReplyTimeoutMs = 30000;

        // Returns the body of a POST. Throws NetException.
        public static string Post(string url, string contentType, byte[] body, string userAgent, out int status)
        {
            // When the URL gives no port, uri.Port falls back to the scheme default, 443 for
            // https.
            var uri = new Uri(url);
            IPAddress[] addresses;
            try { addresses = Dns.GetHostAddresses(uri.Host); }
            catch (Exception e) { throw new NetException(NetFailure.Dns, "DNS lookup failed for " + uri.Host, e); }
            if (addresses.Length == 0)
                throw new NetException(NetFailure.Dns, "No addresses for " + uri.Host, null);

            // Prefer IPv4.
            var ordered = addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
            var attempts = new System.Collections.Generic.List<string>();
            // These two fields describe the most recent failed attempt. A timeout updates last but
            // not lastError, so the inner exception thrown at the end may come from an earlier
            // address.
            NetFailure last = NetFailure.Connect;
            Exception lastError = null;

            foreach (var ip in ordered)
            {
                var tcp = new TcpClient(ip.AddressFamily);
                try
                {
                    // BeginConnect plus a bounded wait gives the connect step a timeout, which the
                    // synchronous Connect call does not take.
                    var ar = tcp.BeginConnect(ip, uri.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        attempts.Add(ip + ": no answer in " + (ConnectTimeoutMs / 1000) + " s");
                        last = NetFailure.Timeout;
                        // Closing the client abandons the pending connect before the next address
                        // is tried.
                        tcp.Close();
                        continue;
                    }
                    // EndConnect throws if the connect failed, which sends control to the catch
                    // below.
                    tcp.EndConnect(ar);
                }
                catch (Exception e)
                {
                    attempts.Add(ip + ": " + e.Message);
                    last = NetFailure.Connect;
                    lastError = e;
                    tcp.Close();
                    continue;
                }

                // Once an address connects, it is the only one used. Errors from Exchange
                // propagate without trying further addresses, and the using block closes the
                // socket either way.
                using (tcp)
                    return Exchange(tcp, uri, contentType, body, userAgent, out status);
            }
            // Reached only when every address failed; the message lists each attempt as "address:
            // reason".
            throw new NetException(last, "Could not connect to " + uri.Host + " (" + string.Join("; ", attempts) + ")", lastError);
        }

        private static string Exchange(TcpClient tcp, Uri uri, string contentType, byte[] body, string userAgent, out int status)
        {
            // Both timeouts are set on the socket that the SslStream reads and writes through, so
            // a stalled reply surfaces as an IOException, which is handled below.
            tcp.ReceiveTimeout = ReplyTimeoutMs;
            tcp.SendTimeout = ReplyTimeoutMs;

            // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
            // network stream.
            using (var ssl = new SslStream(tcp.GetStream(), false))
            {
                try
                {
                    // The host name is checked against the server certificate with default
                    // validation, since no callback is passed; only TLS 1.2 is offered, and
                    // revocation is not checked.
                    ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);
                }
                catch (Exception e)
                {
                    throw new NetException(NetFailure.Tls, "Secure connection failed: " + e.Message, e);
                }

                // Each header line ends in CRLF and a blank line closes the block; Connection:
                // close asks the server to end the connection after replying.
                var head = new StringBuilder();
                head.Append("POST ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                head.Append("Host: ").Append(uri.Host).Append("\r\n");
                head.Append("User-Agent: ").Append(userAgent).Append("\r\n");
                head.Append("Content-Type: ").Append(contentType).Append("\r\n");
                head.Append("Accept: application/json\r\n");
                // Content-Length counts body bytes, so the body must already be encoded when
                // passed in.
                head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                head.Append("Connection: close\r\n\r\n");

                try
                {
                    // Header text is sent as ASCII, so any non-ASCII character in the user agent
                    // or content type becomes '?'.
                    byte[] h = Encoding.ASCII.GetBytes(head.ToString());
                    ssl.Write(h, 0, h.Length);
                    ssl.Write(body, 0, body.Length);
                    ssl.Flush();
                    return ReadResponse(ssl, out status);
                }
                catch (NetException) { throw; }
                catch (IOException e)
                {
                    // NetExceptions from ReadResponse pass through unchanged. An IOException
                    // counts as Timeout only when its inner SocketException reports TimedOut,
                    // otherwise as Other. Other exception types are not caught here.
                    var socket = e.InnerException as SocketException;
                    bool timedOut = socket != null && socket.SocketErrorCode == SocketError.TimedOut;
                    throw new NetException(timedOut ? NetFailure.Timeout : NetFailure.Other, "No reply from the server: " + e.Message, e);
                }
            }
        }

        // Reads the whole reply: header block first, then the body by its
        // Content-Length or its chunks. Reading to the end instead would
        // wait on the "close" that chunked answers never send.
        private static string ReadResponse(Stream s, out int status)
        {
            // raw holds every byte received so far, and both header and body are parsed from it,
            // so the whole reply stays in memory.
            var raw = new MemoryStream();
            var buf = new byte[8192];
            int headEnd = -1;
            // -1 means no Content-Length was seen; a non-chunked reply is then read until the
            // server closes the connection.
            long wantBody = -1;
            bool chunked = false;
            string head = null;

            while (true)
            {
                // Each Read blocks for up to the 30 s socket timeout set in Exchange.
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) break; // closed by the server
                raw.Write(buf, 0, n);

                if (headEnd < 0)
                {
                    // GetBuffer exposes the internal array, which can be longer than the data, so
                    // the search is bounded by raw.Length. It rescans from the start after each
                    // read until the header end is found.
                    var all = raw.GetBuffer();
                    // headEnd is the offset where CRLFCRLF starts, so the body begins four bytes
                    // later.
                    headEnd = IndexOf(all, (int)raw.Length, new byte[] { 13, 10, 13, 10 });
                    if (headEnd >= 0)
                    {
                        head = Encoding.ASCII.GetString(all, 0, headEnd);
                        foreach (var line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
                        {
                            int c = line.IndexOf(':');
                            if (c < 0) continue;
                            string k = line.Substring(0, c).Trim().ToLowerInvariant();
                            string v = line.Substring(c + 1).Trim();
                            // Header names are compared in lower case. If the value does not
                            // parse, TryParse leaves wantBody at 0.
                            if (k == "content-length") long.TryParse(v, out wantBody);
                            // Any Transfer-Encoding value containing "chunked" switches to chunk
                            // decoding.
                            if (k == "transfer-encoding" && v.ToLowerInvariant().Contains("chunked")) chunked = true;
                        }
                    }
                }
                if (headEnd >= 0)
                {
                    // have counts the body bytes received so far; for example, headEnd 100 and
                    // raw.Length 154 give 50.
                    long have = raw.Length - (headEnd + 4);
                    // A non-chunked reply with a Content-Length stops as soon as enough bytes have
                    // arrived, without waiting for the close.
                    if (!chunked && wantBody >= 0 && have >= wantBody) break;
                    if (chunked && EndsWithLastChunk(raw)) break;
                }
            }

            // Reached when the stream ended before a complete header block arrived.
            if (headEnd < 0) throw new NetException(NetFailure.Other, "The server closed the connection without answering", null);

            // The status is the second space-separated token of the first line, so "HTTP/1.1 404
            // Not Found" gives 404.
            var statusLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
            var parts = statusLine.Split(' ');
            if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out status))
                throw new NetException(NetFailure.Other, "Unreadable reply: " + statusLine, null);

            byte[] all2 = raw.ToArray();
            int bodyStart = headEnd + 4;
            byte[] payload = chunked
                ? Dechunk(all2, bodyStart)
                : all2.Skip(bodyStart).Take(wantBody >= 0 ? (int)wantBody : all2.Length - bodyStart).ToArray();

            // The body is decoded as UTF-8 whatever charset the header names.
            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// Plain scan for pattern within the first length bytes of data; returns the start offset
        /// of the first match, or -1.
        /// </summary>
        private static int IndexOf(byte[] data, int length, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // "0\r\n\r\n" is the terminal chunk, at the very end of a chunked
        // answer. Looking for it (instead of reading to the end) is what
        // stops the wait on a connection the server keeps open.
        private static bool EndsWithLastChunk(MemoryStream raw)
        {
            // Fewer than five bytes cannot hold the terminal chunk.
            if (raw.Length < 5) return false;
            byte[] d = raw.GetBuffer();
            // The buffer may be longer than the data, so the end position comes from raw.Length.
            int n = (int)raw.Length;
            return d[n - 5] == '0' && d[n - 4] == 13 && d[n - 3] == 10 && d[n - 2] == 13 && d[n - 1] == 10;
        }

        /// <summary>
        /// Joins chunk payloads starting at pos. Each chunk is a hex size line with optional ';'
        /// extensions, a CRLF, the data, then another CRLF.
        /// </summary>
        private static byte[] Dechunk(byte[] data, int pos)
        {
            var body = new MemoryStream();
            while (pos < data.Length)
            {
                // Searches a copy of the remaining bytes, so eol is an offset relative to pos.
                int eol = IndexOf(data.Skip(pos).ToArray(), data.Length - pos, new byte[] { 13, 10 });
                if (eol < 0) break;
                // For example, "5\r\nhello\r\n0\r\n\r\n" gives size 5 and writes "hello"; pos then
                // skips its CRLF, and the next size line "0" ends the loop.
                string sizeLine = Encoding.ASCII.GetString(data, pos, eol).Split(';')[0].Trim();
                int size;
                // A size line that does not parse as hex also ends the loop, keeping what was
                // joined so far.
                if (!int.TryParse(sizeLine, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size) || size == 0)
                    break; // terminal chunk: end of the answer
                pos += eol + 2;
                // A chunk cut short by the end of the data contributes only the bytes present.
                body.Write(data, pos, Math.Min(size, data.Length - pos));
                pos += size + 2; // data, then its closing CRLF
            }
            return body.ToArray();
        }
    }
}
