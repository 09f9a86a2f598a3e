namespace Automation.ProxyServer {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The protocols a client can ask for in its opening request.
    /// </summary>
    public enum Protocol {
        None,
        WebSocketRFC6455
    }

    /// <summary>
    /// The parsed opening request of a client: method, path, protocol and fields.
    /// </summary>
    public class Header {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Header(string request) {
            string[] lines = request.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            Method = requestLine[0];
            RequestPath = requestLine.Length > 1 ? requestLine[1] : string.Empty;
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++) {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) {
                    fields[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            Protocol = string.Equals(this["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
                ? Protocol.WebSocketRFC6455 : Protocol.None;
        }
        public string Method { get; private set; }
        public string RequestPath { get; private set; }
        public Protocol Protocol { get; private set; }

        /// <summary>
        /// A field of the request by name, ignoring case; null when the request has none.
        /// </summary>
        public string this[string name] {
            get {
                string value;
                return fields.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
