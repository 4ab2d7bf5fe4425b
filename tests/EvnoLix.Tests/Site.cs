/*
 * Points the tests at the locally served site and finds that site's folder on disk.
 */
using System;
using System.IO;
using System.Net.Http;

namespace EvnoLix.Tests
{
    /// <summary>The site that scripts/test.sh serves for the tests (SITE_PORT, default 8080).</summary>
    internal static class Site
    {
        public static readonly Uri Root = new Uri("http://127.0.0.1:" +
            (Environment.GetEnvironmentVariable("SITE_PORT") ?? "8080") + "/");

        public static HttpClient Client(bool cookies = true)
        {
            // Redirects are not followed, so tests see the redirect responses themselves.
            var handler = new HttpClientHandler { UseCookies = cookies, AllowAutoRedirect = false };
            return new HttpClient(handler) { BaseAddress = Root, Timeout = TimeSpan.FromMinutes(3) };
        }

        /// <summary>The served site's folder (out/site).</summary>
        public static string Dir()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holds out/site. The loop has no other
            // exit. TrimEnd makes GetDirectoryName drop a whole level rather than only a trailing
            // slash.
            while (!Directory.Exists(Path.Combine(d, "out", "site")))
                d = Path.GetDirectoryName(d.TrimEnd('/'));
            return Path.Combine(d, "out", "site");
        }
    }
}
