/*
 * Static extension methods that send a UTF-8 text payload on an HttpWebRequest, read a response
 * body, and turn request exceptions and status codes into readable text, plus helpers that
 * reformat JSON and XML and tidy strings. RespCode peels wrappers via Unwrapped before reading the
 * WebException response; the only shared state is the logger used by Body.
 */
using log4net;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dorrevio.Net.Utility;

public static class Extensions {
    private static readonly ILog log = LogManager.GetLogger(typeof(Extensions));

    /// <summary>
    /// Walks down InnerException for as long as the current exception is a DorrevioException, so
    /// nested wrappers are all removed.
    /// </summary>
    public static Exception Unwrapped(this Exception ex) {
        while (ex is DorrevioException)
            ex = ex.InnerException!;
        return ex;
    }

    public static HttpStatusCode? RespCode(this Exception exception) =>
        (Unwrapped(exception) as WebException)?.Response is HttpWebResponse r ? r.StatusCode : null;

    public static Uri? Uri(this WebException ex) => (ex.Response as HttpWebResponse)?.ResponseUri;

    public static string Summary(this System.Net.WebException ex, Uri? uri = null) {
        System.Net.HttpWebResponse? r = ex.Response as System.Net.HttpWebResponse;
        int? code = (int?)(r?.StatusCode ?? null);
        string? reason = r?.StatusDescription;
        uri ??= ex.Uri();
        // A protocol error means a response arrived, so its code and reason are shown; other
        // statuses name the WebExceptionStatus value instead.
        return ex.Status == System.Net.WebExceptionStatus.ProtocolError
          ? $"Received HTTP {code} {reason} from {uri}"
          : $"{ex.Status} while retrieving {uri} ({ex.Message})";
    }

    public static HttpWebResponse? Send(this HttpWebRequest req, string? payload) {
        // With no payload no request body is written at all.
        if (string.IsNullOrEmpty(payload))
            return req.GetResponse() as HttpWebResponse;
        byte[] bytes = new UTF8Encoding().GetBytes(payload);
        // ContentLength is set before the request stream is opened.
        req.ContentLength = bytes.Length;
        using Stream rs = req.GetRequestStream();
        using BinaryWriter writer = new(rs, Encoding.UTF8);
        // BinaryWriter.Write of a byte array writes the raw bytes with no length prefix.
        writer.Write(bytes);
        return req.GetResponse() as HttpWebResponse;
    }

    public static string? Body(this WebResponse resp) {
        using StreamReader sr = new(resp.GetResponseStream(), Encoding.UTF8);
        // A read failure is logged at debug level and yields null instead of throwing.
        try {
            return sr.ReadToEnd();
        } catch (IOException e) {
            log.Debug(e.Message);
        }
        return null;
    }

    public static string JSPretty(this string s) {
        JsonSerializerOptions jso = new JsonSerializerOptions { WriteIndented = true };
        var obj = JsonSerializer.Deserialize<JsonElement>(s);
        return JsonSerializer.Serialize(obj, jso);
    }

    public static string Truncate(this string s, int n) => s[..Math.Min(n, s.Length)];

    public static string Desc(this HttpStatusCode? code) {
        ArgumentNullException.ThrowIfNull(code);
        return Desc(code.Value);
    }

    /// <summary>
    /// Inserts a space before each capital of the enum name, so NotFound gives "404 Not Found".
    /// </summary>
    public static string Desc(this HttpStatusCode code) =>
        $"{(int)code}{Regex.Replace(code.ToString(), "([A-Z])", " $1")}";

    public static string Pretty(this XmlDocument doc, XmlWriterSettings? xws = null) {
        xws ??= new XmlWriterSettings { Indent = true };
        StringBuilder sb = new StringBuilder();
        using XmlWriter xw = XmlWriter.Create(sb, xws);
        doc.Save(xw);
        return sb.ToString();
    }

    /// <summary>
    /// Each line break and the indentation after it become one space, so "a\r\n   b" gives "a b".
    /// </summary>
    public static string CleanMsg(this string s) => Regex.Replace(s, @"\r?\n\s*", " ").Trim();
    /// <summary>
    /// "\r\n" is tried first so a CRLF pair counts as one break, not two with an empty line
    /// between.
    /// </summary>
    public static string[] SplitLines(this string s) => Regex.Split(s, "\r\n|\r|\n");
}
