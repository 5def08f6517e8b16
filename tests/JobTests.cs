/*
 * Two integration tests drive the built assembly from outside. The first starts the example server
 * on port 8390, waits until the handler page answers, then checks the section table and the
 * stylesheet linked from the page. It also checks that a switch request is acted on only when the
 * query repeats the token from the CryptoTaskToken cookie. The second installs the built DLL with
 * installutil under mono, lists the GAC, uninstalls, and lists it again, so its steps must run in
 * this order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Soldato.Web.Configuration.Encryption.Tests {
    public class JobTests {
        /// <summary>
        /// Four folders above the test's base directory, taken here as the folder holding src and
        /// example.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Bin = Path.Combine(Root, "src/bin/Debug/net48/");

        [Fact]
        public void PageListsSectionsServesStylesheetAndReportsSwitchErrors() {
            const string url = "http://127.0.0.1:8390/CryptoTask.axd";
            var start = new ProcessStartInfo("bash", Path.Combine(Root, "example/start")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = "8390";
            using (var server = Process.Start(start))
            using (var web = new WebClient()) {
                try {
                    var page = GetWhenUp(web, url);
                    // The token comes from the first response's Set-Cookie header and also appears
                    // in each switch link.
                    var token = Regex.Match(web.ResponseHeaders["Set-Cookie"], "CryptoTaskToken=(\\w+)").Groups[1].Value;
                    Assert.Contains("<th class=\"idl0\">appSettings</th><td>Open</td><td><a href=\"?switch=appSettings&amp;token=" + token + "\">Encrypt</a></td>", page);
                    Assert.Contains("<th class=\"idl0\">runtime</th><td colspan=\"2\">Not encryptable</td>", page);
                    // A group spans all three columns, and its nested sections follow one indent
                    // level deeper (idl1).
                    Assert.Matches("<th class=\"idl0\" colspan=\"3\">system.web</th>\\s*</tr><tr class=\"section\">\\s*<th class=\"idl1\">\\w+</th><td>", page);

                    // Resolving the href against the handler URL lets a relative resource link
                    // work.
                    var css = web.DownloadString(new Uri(new Uri(url), Regex.Match(page, "<link [^>]*href=\"([^\"]+)\"").Groups[1].Value));
                    Assert.Equal("text/css", web.ResponseHeaders["Content-Type"]);
                    Assert.Contains("tr.group", css);

                    web.Headers[HttpRequestHeader.Cookie] = "CryptoTaskToken=" + token;
                    // With the cookie alone, no switch is attempted, so no error shows.
                    Assert.DoesNotContain("class=\"error\"", web.DownloadString(url + "?switch=NoSuchSection"));
                    Assert.Contains("<p class=\"error\">The section could not be switched: ", web.DownloadString(url + "?switch=NoSuchSection&token=" + token));
                }
                finally {
                    // This is in finally so that a failed assertion still frees the port.
                    Process.Start("kill", server.Id.ToString()).WaitForExit();
                }
            }
        }

        [Fact]
        public void InstallerPutsAssemblyIntoGacAndTakesItOut() {
            var assembly = Bin + "Soldato.Web.Configuration.Encryption.dll";
            Assert.Contains("Installing assembly to GAC...OK", Run("mono", Bin + "installutil.exe " + assembly));
            Assert.Contains("Soldato.Web.Configuration.Encryption, Version=1.0.0.0", Run("gacutil", "-l Soldato.Web.Configuration.Encryption"));
            Assert.Contains("Removing assembly from GAC...OK", Run("mono", Bin + "installutil.exe /u " + assembly));
            Assert.Contains("Number of items = 0", Run("gacutil", "-l Soldato.Web.Configuration.Encryption"));
        }

        private static string GetWhenUp(WebClient web, string url) {
            // Up to 61 attempts with 500 ms between them (about 30 s). Once tries reaches 0, the
            // filter is false and the WebException propagates.
            for (var tries = 60; ; tries--) {
                try {
                    return web.DownloadString(url);
                }
                catch (WebException) when (tries > 0) {
                    Thread.Sleep(500);
                }
            }
        }

        private static string Run(string command, string arguments) {
            var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start)) {
                // Stdout is drained before WaitForExit so a full pipe can't stall the child. The
                // exit code is ignored, and callers check the text.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
