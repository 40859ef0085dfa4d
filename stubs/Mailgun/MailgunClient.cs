/*
 * Stand-in for the Typesafe.Mailgun client, written for this project. Posts each message as
 * multipart/form-data (from,to,cc,bcc,subject,text,html; basic auth api:key) to
 * {MAILGUN_API_BASE}/v3/{domain}/messages; MAILGUN_API_BASE defaults to http://127.0.0.1:8091/mailgun.
 * A failed post throws InvalidOperationException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;

namespace Typesafe.Mailgun
{
    public class CommandResult
    {
        public CommandResult(string message) { Message = message; }
        public string Message { get; }
    }

    public class MailgunClient
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string domain, apiKey;
        private readonly int version;

        public MailgunClient(string domain, string apiKey, int version = 2)
        {
            this.domain = domain; this.apiKey = apiKey; this.version = version;
        }

        public CommandResult SendMail(MailMessage mailMessage)
        {
            if (mailMessage == null) throw new ArgumentNullException(nameof(mailMessage));
            // The real client reads no such variable and posts to Mailgun's public API host.
            string b = Environment.GetEnvironmentVariable("MAILGUN_API_BASE");
            if (string.IsNullOrEmpty(b)) b = "http://127.0.0.1:8091/mailgun";
            var form = new MultipartFormDataContent();
            void Add(string name, string value) { if (!string.IsNullOrEmpty(value)) form.Add(new StringContent(value, Encoding.UTF8), name); }
            Add("from", mailMessage.From?.ToString());
            foreach (var a in mailMessage.To) Add("to", a.ToString());
            foreach (var a in mailMessage.CC) Add("cc", a.ToString());
            foreach (var a in mailMessage.Bcc) Add("bcc", a.ToString());
            Add("subject", mailMessage.Subject);
            var html = mailMessage.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/html");
            var text = mailMessage.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/plain");
            string h = mailMessage.IsBodyHtml ? mailMessage.Body : null, t = mailMessage.IsBodyHtml ? null : mailMessage.Body;
            Add("text", string.IsNullOrEmpty(t) && text != null ? Read(text) : t);
            Add("html", string.IsNullOrEmpty(h) && html != null ? Read(html) : h);
            var req = new HttpRequestMessage(HttpMethod.Post, b.TrimEnd('/') + "/v" + version + "/" + domain + "/messages") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("api:" + apiKey)));
            try
            {
                using var resp = http.Send(req);
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Mailgun returned " + (int)resp.StatusCode + ": " + body);
                string msg = body;
                try { using var d = System.Text.Json.JsonDocument.Parse(body); if (d.RootElement.TryGetProperty("message", out var e)) msg = e.GetString(); } catch (System.Text.Json.JsonException) { }
                return new CommandResult(msg);
            }
            catch (HttpRequestException ex) { throw new InvalidOperationException("Mailgun request failed: " + ex.Message, ex); }
        }

        private static string Read(AlternateView v)
        {
            v.ContentStream.Position = 0;
            using var r = new System.IO.StreamReader(v.ContentStream, Encoding.UTF8, true, 1024, true);
            return r.ReadToEnd();
        }
    }
}
