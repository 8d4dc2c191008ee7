/*
 * Starts the example web site in its own ASP.NET application domain and drives it from tests
 * through a small scripted browser. Start walks up from the test binaries to the example folder,
 * copies the host and test assemblies into its bin folder, creates the host there and sends one
 * warm-up request. Browser turns each call into a raw request through the host's Process method,
 * keeping cookies between calls, following redirects and storing the last URL, status and body.
 * PostBack, Zone and MenuItem read that stored HTML, so they need a Get or PostBack first. Test
 * parallelization is off for the assembly, so tests and their sites run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvatix.WebParts.Providers.Tests
{
    /// <summary>
    /// The example site in its own ASP.NET application domain, as the host runs it; Call runs code
    /// in that domain, so it sees the site's pages, cache and providers.
    /// </summary>
    public class Site : SiteHost
    {
        /// <summary>
        /// Static, so it holds one value per application domain; Start sets it in the calling
        /// domain, and it is null there until Start has run.
        /// </summary>
        public static string ExampleDirectory { get; private set; }

        public static Site Start()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Each pass moves one directory up; if no ancestor holds example/web.config, the walk
            // reaches the root, GetDirectoryName returns null and Path.Combine throws
            // ArgumentNullException.
            while (!File.Exists(Path.Combine(dir, "example", "web.config")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            dir = ExampleDirectory = Path.Combine(dir, "example");
            // The new domain loads types from the site's bin folder, so both the host base type
            // and Site must be there; true overwrites copies left by an earlier run.
            foreach (string assembly in new[] { typeof(SiteHost).Assembly.Location, typeof(Site).Assembly.Location })
            {
                File.Copy(assembly, Path.Combine(dir, "bin", Path.GetFileName(assembly)), true);
            }
            // CreateApplicationHost builds the new domain rooted at the example folder with
            // virtual path "/" and returns the Site created inside it, so calls on this object run
            // in the site's domain.
            var site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", dir);
            site.Port = 80;
            // The first request starts the application, which seeds the pages.
            site.Process("GET", "/lang/en.xml", null, null);
            return site;
        }

        /// <summary>
        /// The delegate runs where this object lives, which for the instance from Start is the
        /// site's domain, so both the delegate and its result cross the domain boundary.
        /// </summary>
        public T Call<T>(Func<T> work)
        {
            return work();
        }

        /// <summary>
        /// Same as the one-argument Call but passes a single argument, as the tests do with Publish
        /// and a string array.
        /// </summary>
        public T Call<TArg, T>(Func<TArg, T> work, TArg arg)
        {
            return work(arg);
        }

        public void Stop()
        {
            // Begins shutting down the site's application; SiteTest calls this from Dispose after
            // each test.
            HostingEnvironment.InitiateShutdown();
        }
    }

    /// <summary>A browser: keeps cookies, follows redirects and posts back the page's form.</summary>
    public class Browser
    {
        private readonly Site _site;
        /// <summary>
        /// Cookie name to value; a later Set-Cookie with the same name replaces the earlier value.
        /// </summary>
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        /// <summary>Signed in as the user when one is named, else anonymous.</summary>
        public Browser(Site site, string user = null)
        {
            _site = site;
            if (user != null)
            {
                // The login request's cookies, including any set on followed redirects, stay in
                // _cookies and go out with every later request; the user name is appended without
                // URL encoding.
                Get("/Login.aspx?user=" + user);
            }
        }

        public string Url { get; private set; }

        public string Html { get; private set; }

        public int Status { get; private set; }

        public string Get(string url)
        {
            return Send("GET", url, null);
        }

        /// <summary>Posts the current page's hidden fields with the given event target and argument.</summary>
        public string PostBack(string target, string argument, params string[] fields)
        {
            // Only hidden inputs whose attributes appear in exactly the order name, id, value are
            // scraped; values are HTML-decoded, and two hidden inputs with the same name make
            // ToDictionary throw ArgumentException.
            var form = Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(match => match.Groups[1].Value, match => HttpUtility.HtmlDecode(match.Groups[2].Value));
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            // Fields come as name/value pairs; a later pair overrides an earlier one or a hidden
            // field of the same name, and an odd count throws IndexOutOfRangeException at fields[i
            // + 1].
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            // Posts to Url, the page last reached after redirects. For example PostBack("wpm",
            // "move:wp100:Right:2") sends __EVENTTARGET=wpm and
            // __EVENTARGUMENT=move%3awp100%3aRight%3a2 along with the page's hidden fields.
            return Send("POST", Url, Encoding.UTF8.GetBytes(string.Join("&", form.Select(pair => HttpUtility.UrlEncode(pair.Key) + "=" + HttpUtility.UrlEncode(pair.Value)))));
        }

        private string Send(string method, string url, byte[] body)
        {
            // The fixed host matches the base URI used below to resolve redirect targets.
            var headers = new List<string> { "Host: 127.0.0.1" };
            if (_cookies.Count > 0)
            {
                headers.Add("Cookie: " + string.Join("; ", _cookies.Select(pair => pair.Key + "=" + pair.Value)));
            }
            if (body != null)
            {
                headers.Add("Content-Type: application/x-www-form-urlencoded");
                // The length is the byte count of the UTF-8 body.
                headers.Add("Content-Length: " + body.Length);
            }
            HostResponse response = _site.Process(method, url, headers.ToArray(), body);
            string location = null;
            foreach (string header in response.Headers)
            {
                // Group 1 is the cookie name, group 2 the value up to the first semicolon, group 3
                // the remaining attributes.
                Match cookie = Regex.Match(header, "^Set-Cookie: ([^=]+)=([^;]*)(.*)$", RegexOptions.IgnoreCase);
                if (cookie.Success)
                {
                    _cookies[cookie.Groups[1].Value] = cookie.Groups[2].Value;
                    // An expires attribute matching this pattern marks the cookie as cleared by
                    // the site, so it is dropped and no longer sent.
                    if (Regex.IsMatch(cookie.Groups[3].Value, "expires=[^;]*19[0-9]{2}|expires=[^;]*200[0-9]", RegexOptions.IgnoreCase))
                    {
                        _cookies.Remove(cookie.Groups[1].Value);
                    }
                }
                if (header.StartsWith("Location:", StringComparison.OrdinalIgnoreCase))
                {
                    // Nine characters is the length of "Location:".
                    location = header.Substring(9).Trim();
                }
            }
            // Only 301 and 302 are followed, always as a GET without body, so a posted form is not
            // sent again.
            if (location != null && (response.Status == 301 || response.Status == 302))
            {
                // A relative Location resolves against the current URL, and PathAndQuery drops the
                // host of an absolute one; "/Default.aspx" from "/Login.aspx?user=editor" gives
                // "/Default.aspx".
                var target = new Uri(new Uri("http://127.0.0.1" + url), location);
                return Send("GET", target.PathAndQuery, null);
            }
            // State is updated only for the final, non-redirect response.
            Url = url;
            Status = response.Status;
            Html = response.Text;
            return Html;
        }

        /// <summary>The parts of a zone in order, as "id:type".</summary>
        public string[] Zone(string zoneId)
        {
            // The lazy match runs from the zone's div to the first closing div followed by another
            // zone, the searchtext paragraph or the form's end; zoneId is inserted unescaped, and
            // an unknown zone yields an empty group and so an empty array. A part with data-type
            // "Example.TextPart" becomes "wp100:TextPart".
            Match zone = Regex.Match(Html, "<div class=\"webpartzone\" id=\"" + zoneId + "\">(.*?)</div>\\s*(<div class=\"webpartzone\"|<p id=\"searchtext\"|</form>)", RegexOptions.Singleline);
            return Regex.Matches(zone.Groups[1].Value, "<div class=\"webpart\" id=\"([^\"]+)\" data-type=\"([^\"]+)\"").Cast<Match>()
                .Select(match => match.Groups[1].Value + ":" + match.Groups[2].Value.Replace("Example.", string.Empty)).ToArray();
        }

        /// <summary>The context menu item's attribute (data-enabled, data-script...) and caption.</summary>
        public string MenuItem(string name)
        {
            // The match covers the li's attributes, its text and at most one i, span or b opening
            // tag with the text after it, so callers can check attributes such as data-enabled or
            // a title; null when no item has that name.
            Match item = Regex.Match(Html, "<li data-name=\"" + name + "\"[^>]*>[^<]*(<(i|span|b)[^>]*>)?[^<]*");
            return item.Success ? HttpUtility.HtmlDecode(item.Value) : null;
        }
    }
}
