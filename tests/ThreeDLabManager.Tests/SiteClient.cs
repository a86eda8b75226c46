using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;


namespace ThreeDLabManager.Tests
{
    /// <summary>
    /// A browser-like client for the started site: keeps cookies, follows redirects, and posts Web
    /// Forms pages back with their hidden fields, inputs and selected options.
    /// </summary>
    public class SiteClient : IDisposable
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/";
        public const string AdminEmail = "appadmin@example.edu";
        public const string AdminPassword = "LabAdmin#2026";

        private readonly HttpClient http;
        public readonly CookieContainer Cookies = new CookieContainer();
        public string Html { get; private set; }
        public Uri Url { get; private set; }

        public SiteClient(string userAgent = null)
        {
            http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
            if (userAgent != null)
                http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        }

        public string Get(string path)
        {
            return Send(http.GetAsync(path).Result);
        }

        /// <summary>
        /// Posts the form as a browser does when it has a file input (multipart): the current fields,
        /// where multi-select lists send only the options named here, the name/value pairs (a name
        /// may repeat; names matched by suffix), the button, and one file if given.
        /// </summary>
        public string PostMultipart(string button, string[] nameValues, string fileField = null, string fileName = null, byte[] file = null)
        {
            var names = InputNames().ToList();
            var fields = FormFields();
            foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*multiple"))
                fields.Remove(WebUtility.HtmlDecode(m.Groups[1].Value));
            for (int i = 0; i < nameValues.Length; i += 2)
                fields.Remove(FieldName(nameValues[i], names));
            var pairs = fields.Select(f => Tuple.Create(f.Key, f.Value)).ToList();
            for (int i = 0; i < nameValues.Length; i += 2)
                pairs.Add(Tuple.Create(FieldName(nameValues[i], names), nameValues[i + 1]));
            pairs.Add(Tuple.Create(FieldName(button, names), "submit"));
            var content = new MultipartFormDataContent();
            foreach (var p in pairs)
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(p.Item2)), "\"" + p.Item1 + "\"");
            if (file != null)
                content.Add(new ByteArrayContent(file), "\"" + FieldName(fileField, names) + "\"", "\"" + fileName + "\"");
            string action = WebUtility.HtmlDecode(Attr(Regex.Match(Html, "<form[^>]*>", RegexOptions.IgnoreCase).Value, "action") ?? "");
            return Send(http.PostAsync(new Uri(Url, action), content).Result);
        }

        private string Send(HttpResponseMessage response)
        {
            Url = response.RequestMessage.RequestUri;
            Html = response.Content.ReadAsStringAsync().Result;
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException((int)response.StatusCode + " from " + Url + "\n" + Html);
            return Html;
        }

        /// <summary>The form's current values: inputs, text areas and selected options.</summary>
        public Dictionary<string, string> FormFields()
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                string name = Attr(m.Value, "name"), type = (Attr(m.Value, "type") ?? "text").ToLower();
                if (name == null || type == "submit" || type == "button" || type == "image" || type == "file") continue;
                if ((type == "checkbox" || type == "radio") && !Regex.IsMatch(m.Value, @"\schecked", RegexOptions.IgnoreCase)) continue;
                fields[name] = WebUtility.HtmlDecode(Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            foreach (Match m in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                fields[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'));
            foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var options = Regex.Matches(m.Groups[2].Value, "<option[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().ToList();
                var chosen = options.FirstOrDefault(o => o.Value.Contains("selected")) ?? options.FirstOrDefault();
                if (chosen != null)
                    fields[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(Attr(chosen.Value, "value"));
            }
            return fields;
        }

        /// <summary>
        /// Posts the page back. A field whose name ends with a key of <paramref name="values"/> gets
        /// that value; a null value removes the field. The button, if given, is sent as the submitter;
        /// eventTarget raises a __doPostBack event instead.
        /// </summary>
        public string PostBack(Dictionary<string, string> values = null, string button = null, string eventTarget = null, string eventArgument = "")
        {
            var fields = FormFields();
            foreach (var v in values ?? new Dictionary<string, string>())
            {
                string name = FieldName(v.Key, fields.Keys.Concat(InputNames()));
                if (v.Value == null) fields.Remove(name); else fields[name] = v.Value;
            }
            if (button != null)
            {
                string name = FieldName(button, InputNames());
                fields[name] = Attr(Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value, "value") ?? "";
            }
            if (eventTarget != null)
            {
                fields["__EVENTTARGET"] = FieldName(eventTarget, InputNames().Concat(Regex.Matches(Html, @"__doPostBack\(&#39;([^&]*)&#39;|__doPostBack\('([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value + m.Groups[2].Value)));
                fields["__EVENTARGUMENT"] = eventArgument;
            }
            string action = WebUtility.HtmlDecode(Attr(Regex.Match(Html, "<form[^>]*>", RegexOptions.IgnoreCase).Value, "action") ?? "");
            var url = new Uri(Url, action);
            // FormUrlEncodedContent refuses values over 64K characters, which a big view state passes.
            string body = string.Join("&", fields.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));
            return Send(http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")).Result);
        }

        /// <summary>Calls a [WebMethod] of a page the way the page's script does, and returns the "d" JSON value.</summary>
        public string PageMethod(string pagePath, string method, string json)
        {
            var response = http.PostAsync(pagePath + "/" + method, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException((int)response.StatusCode + " from " + method + "\n" + body);
            return body;
        }

        /// <summary>The __doPostBack target of the Update link a grid shows for its row in edit mode.</summary>
        public string UpdateLinkTarget()
        {
            return Regex.Match(Html, @"__doPostBack\(&#39;([^&]*)&#39;,&#39;&#39;\)"">Update").Groups[1].Value;
        }

        public void Login(string email = AdminEmail, string password = AdminPassword, string returnUrl = null)
        {
            Get("Account/Login" + (returnUrl == null ? "" : "?ReturnUrl=" + WebUtility.UrlEncode(returnUrl)));
            PostBack(new Dictionary<string, string> { { "Email", email }, { "Password", password } }, button: "LogInButton");
        }

        private IEnumerable<string> InputNames()
        {
            return Regex.Matches(Html, "<(?:input|select|textarea)[^>]*name=\"([^\"]*)\"", RegexOptions.IgnoreCase).Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value));
        }

        private static string FieldName(string key, IEnumerable<string> names)
        {
            return names.FirstOrDefault(n => n == key || n.EndsWith("$" + key)) ?? key;
        }

        private static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, @"\s" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
