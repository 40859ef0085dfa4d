/*
 * Provides extension helpers for exceptions, HTTP requests and responses, and string formatting.
 * Unwrapped removes DorrevioException layers, and RespCode uses it to find an HTTP status buried
 * under them. Summary and Desc turn web failures and status codes into readable text. Truncate,
 * CleanMsg and SplitLines serve the logging code: DebugTranscoder and FullTraceRenderer call them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using log4net;
using DorrevioException = Dorrevio.Net.Utility.DorrevioException;

namespace Dorrevio.Net.Utility
{
    using ErrCode = System.Nullable<HttpStatusCode>;

    public static class Extensions
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Extensions));

        /// <summary>
        /// Returns the first inner exception that is not a DorrevioException; returns null if the
        /// chain ends in a wrapper that has no inner exception.
        /// </summary>
        public static Exception Unwrapped(this Exception ex)
        {
            while (ex is DorrevioException) {
                ex = ex.InnerException;
            }
            return ex;
        }

        public static ErrCode RespCode(this Exception exception)
        {
            // Null when the unwrapped exception is not a WebException or carries no HTTP response,
            // as with a timeout or a name resolution failure.
            return ((Unwrapped(exception) as WebException)?.Response
                   as HttpWebResponse)?.StatusCode;
        }

        public static Uri Uri(this WebException ex)
        {
            return ex.Response is HttpWebResponse resp ? resp.ResponseUri : null;
        }

        /// <summary>
        /// A given uri takes precedence over the response's URI. A ProtocolError gives text like
        /// "Received HTTP 404 Not Found from &lt;uri&gt;"; other statuses give "&lt;status&gt;
        /// while retrieving &lt;uri&gt; (&lt;message&gt;)".
        /// </summary>
        public static string Summary(this WebException ex, Uri uri = null)
        {
            var resp = ex.Response as HttpWebResponse;
            int? code = (int?)resp?.StatusCode;
            string desc = resp?.StatusDescription;
            if (uri == null) {
                uri = ex.Uri();
            }
            return ex.Status == WebExceptionStatus.ProtocolError ?
                $"Received HTTP {code} {desc} from {uri}" :
                $"{ex.Status} while retrieving {uri} ({ex.Message})";
        }

        public static HttpWebResponse Send(this HttpWebRequest req, string payload)
        {
            // With no payload nothing is written and ContentLength is left as it is, so the
            // request is sent with no body.
            if (string.IsNullOrEmpty(payload)) {
                return req.GetResponse() as HttpWebResponse;
            }
            byte[] data = new UTF8Encoding().GetBytes(payload);
            // ContentLength is set before the request stream is opened, because headers are fixed
            // once writing starts.
            req.ContentLength = data.Length;
            using (Stream to = req.GetRequestStream()) {
                using (BinaryWriter wr = new BinaryWriter(to, Encoding.UTF8)) {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
                    // the body is exactly the UTF-8 payload.
                    wr.Write(data);
                    return req.GetResponse() as HttpWebResponse;
                }
            }
        }

        public static string Body(this WebResponse resp)
        {
            // Always decodes as UTF-8, ignoring any charset in the response headers.
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(),
                                                          Encoding.UTF8)) {
                try {
                    return reader.ReadToEnd();
                } catch (IOException ex) {
                    // seen in testing with a very large SKProfilePrice payload
                    // that timed out after 300 seconds on the QTESTK;
                    log.Debug(ex.Message);
                }
                // Reached only after an IOException while reading; callers get null instead of a
                // partial body.
                return null;
            }
        }

        public static string JSPretty(this string s)
        {
            var opts = new JsonSerializerOptions() { WriteIndented = true };
            // Parses and re-serializes with indentation; input that is not valid JSON throws
            // JsonException.
            return JsonSerializer.Serialize(
                        JsonSerializer.Deserialize<JsonElement>(s), opts
                );
        }

        public static string Truncate(this string s, int n)
        {
            // An n greater than the length returns the whole string; a negative n throws.
            return s.Substring(0, Math.Min(n, s.Length));
        }

        public static string Desc(this ErrCode code)
        {
            ArgumentNullException.ThrowIfNull(code, nameof(code));
            return ((HttpStatusCode)code).Desc();
        }

        public static string Desc(this HttpStatusCode code)
        {
            // Inserts a space before each capital letter of the enum name, so NotFound gives "404
            // Not Found".
            string desc = Regex.Replace(code.ToString(), "([A-Z])", " $1");
            return $"{(int)code}{desc}";
        }

        public static string Pretty(this XmlDocument doc, XmlWriterSettings xws = null)
        {
            if (xws == null) xws = new XmlWriterSettings() { Indent = true };
            StringBuilder sb = new StringBuilder();
            // Because the output is written to a StringBuilder, any XML declaration reports utf-16
            // encoding.
            using (XmlWriter xw = XmlWriter.Create(sb, xws)) {
                doc.Save(xw);
                return sb.ToString();
            }
        }

        public static string CleanMsg(this string s)
        {
            // Each line break and the whitespace after it become a single space; for example,
            // "a\r\n   b" gives "a b".
            return Regex.Replace(s, @"\r?\n\s*", " ").Trim();
        }

        public static string[] SplitLines(this string s)
        {
            // \r\n is tried first so that it counts as one break, not two.
            return Regex.Split(s, "\r\n|\r|\n");
        }
    }
}
