/*
 * Serves an HTML page that lists the current web application's configuration sections with their
 * protection status, and encrypts or decrypts one section on request. ProcessRequest opens
 * web.config and writes the first template piece. It then applies a pending switch and saves,
 * writes the second piece, lets ProcessSectionGroup recurse through the section tree writing table
 * rows, and ends with the third piece. A random token kept in an HttpOnly cookie is copied into
 * every switch link, and a switch runs only when the link's token equals the cookie value.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Soldato.Web.Configuration.Encryption.Properties;

namespace Soldato.Web.Configuration.Encryption {
    public class CryptoTaskHandler : IHttpHandler {

        // Constants
        private const string PROVIDER_NAME = "DataProtectionConfigurationProvider";
        /// <summary>
        /// Marker that cuts the page template into three pieces; the template must contain it at
        /// least twice, or indexing splittedPage[1] or [2] throws.
        /// </summary>
        private const string SPLITTER = "<!--|-->";
        private const string TOKEN_COOKIE_NAME = "CryptoTaskToken";
        /// <summary>
        /// Sections matched here by exact, case-sensitive name get a not-encryptable status and no
        /// switch link.
        /// </summary>
        private static readonly string[] NON_ENCRYPTABLE_SECTIONS = new[] { "processModel", "runtime", "mscorlib",  "startup", "system.runtime.remoting", "configProtectedData", "satelliteassemblies", "cryptographySettings", "cryptoNameMapping", "cryptoClasses" };

        // Properties
        public bool IsReusable {
            // The handler keeps no per-request instance state, so one instance may serve many
            // requests.
            get { return true; }
        }

        // Public methods

        public void ProcessRequest(HttpContext context) {
            // Set response type
            context.Response.ContentType = "text/html";
            context.Response.ContentEncoding = Encoding.UTF8;

            // Load web.config
            System.Configuration.Configuration webConfig;
            try {
                // Uses the application's virtual path, so the sections listed and saved belong to
                // the running application's web.config.
                webConfig = WebConfigurationManager.OpenWebConfiguration(context.Request.ApplicationPath);
            }
            catch (System.Security.SecurityException) {
                // Under "Web hosting" trust level it is impossible to access configuration
                context.Response.Write(Resources.ErrorPage.Replace("$stylesheet", GetStyleSheetUrl()));
                return;
            }

            // Start building page
            var html = new HtmlTextWriter(context.Response.Output);
            // The stylesheet URL is substituted before splitting: piece 0 comes before any
            // message, piece 1 before the rows, and piece 2 closes the page.
            var splittedPage = Resources.PageTemplate.Replace("$stylesheet", GetStyleSheetUrl()).Split(new[] { SPLITTER }, StringSplitOptions.None);
            html.Write(splittedPage[0]);

            // Get the token that switch links carry against forged requests, or issue one in a cookie
            var tokenCookie = context.Request.Cookies[TOKEN_COOKIE_NAME];
            // A missing cookie and an empty cookie value both lead to a new token below.
            var token = tokenCookie == null ? "" : tokenCookie.Value;
            if (token.Length == 0) {
                var bytes = new byte[16];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                // 16 random bytes become 32 uppercase hex characters; BitConverter gives
                // "0A-FF-...", and removing the dashes leaves "0AFF...".
                token = BitConverter.ToString(bytes).Replace("-", "");
                context.Response.Cookies.Add(new HttpCookie(TOKEN_COOKIE_NAME, token) { HttpOnly = true });
            }

            // Handle crypto switch
            string sectionName = context.Request.QueryString["switch"];
            // Token is never empty here, so a link without a token query (null) never matches.
            if (!String.IsNullOrEmpty(sectionName) && context.Request.QueryString["token"] == token) {
                try {
                    // GetSection returns null for an unknown name, so the access below throws and
                    // the catch reports it on the page.
                    var section = webConfig.GetSection(sectionName);
                    // The switch toggles: a protected section is decrypted and an open one is
                    // encrypted.
                    if (section.SectionInformation.IsProtected) {
                        // Decrypt section
                        section.SectionInformation.UnprotectSection();
                        // Without Save the protection change stays in memory and web.config is
                        // left as it was.
                        webConfig.Save();
                        html.Write(Resources.MessageSectionDecrypted, sectionName);
                    }
                    else {
                        // Encrypt section
                        section.SectionInformation.ProtectSection(PROVIDER_NAME);
                        webConfig.Save();
                        html.Write(Resources.MessageSectionEncrypted, sectionName);
                    }
                }
                catch (Exception ex) {
                    // Any failure, including one from Save, becomes a message on the page and the
                    // listing is still written.
                    html.Write(Resources.MessageError, ex.Message);
                }
            }

            // Write document part
            html.Write(splittedPage[1]);

            // Write sections
            ProcessSectionGroup(html, webConfig.RootSectionGroup, 0, token);

            // Close document
            html.Write(splittedPage[2]);
            // Closing the writer flushes everything written into the response output.
            html.Close();
        }

        // Private methods

        private static void ProcessSectionGroup(HtmlTextWriter html, ConfigurationSectionGroup group, int indentLevel, string token) {
            // Write sections
            foreach (ConfigurationSection section in group.Sections) {
                // Skip 'definitionOnly' sections
                var sectionInfo = section.SectionInformation;
                // Sections that may only be defined in machine-level configuration are not listed
                // at all.
                if (sectionInfo.AllowDefinition == ConfigurationAllowDefinition.MachineOnly) continue;
                if (sectionInfo.AllowDefinition == ConfigurationAllowDefinition.MachineToWebRoot) continue;

                // Write header
                html.AddAttribute(HtmlTextWriterAttribute.Class, "section");
                html.RenderBeginTag(HtmlTextWriterTag.Tr);
                // Classes idl0, idl1 and so on carry the nesting depth for indentation.
                html.AddAttribute(HtmlTextWriterAttribute.Class, "idl" + indentLevel);
                html.RenderBeginTag(HtmlTextWriterTag.Th);
                html.Write(PrettyPrintName(sectionInfo.SectionName));
                html.RenderEndTag();

                // Check if section is encryptable
                if (NON_ENCRYPTABLE_SECTIONS.Contains(sectionInfo.SectionName)) {
                    // The status cell spans the status and operation columns, because there is no
                    // link.
                    html.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
                    html.RenderBeginTag(HtmlTextWriterTag.Td);
                    html.Write(Resources.SectionStatusNotEncryptable);
                    html.RenderEndTag();
                }
                else {
                    // Write protection status and operation
                    if (sectionInfo.IsProtected) {
                        html.RenderBeginTag(HtmlTextWriterTag.Td);
                        html.Write(Resources.SectionStatusEncrypted);
                        html.RenderEndTag();
                        html.RenderBeginTag(HtmlTextWriterTag.Td);
                        // A relative query-only link, so it requests the same handler path with
                        // the section name and the current token.
                        html.AddAttribute(HtmlTextWriterAttribute.Href, "?switch=" + sectionInfo.SectionName + "&token=" + token);
                        html.RenderBeginTag(HtmlTextWriterTag.A);
                        html.Write(Resources.OperationDecrypt);
                        html.RenderEndTag();
                        html.RenderEndTag();
                    }
                    else {
                        html.RenderBeginTag(HtmlTextWriterTag.Td);
                        html.Write(Resources.SectionStatusOpen);
                        html.RenderEndTag();
                        html.RenderBeginTag(HtmlTextWriterTag.Td);
                        html.AddAttribute(HtmlTextWriterAttribute.Href, "?switch=" + sectionInfo.SectionName + "&token=" + token);
                        html.RenderBeginTag(HtmlTextWriterTag.A);
                        html.Write(Resources.OperationEncrypt);
                        html.RenderEndTag();
                        html.RenderEndTag();
                    }
                }

                // Closes the row opened before the header cell.
                html.RenderEndTag();
            }

            // Write section groups
            foreach (string subGroupName in group.SectionGroups.Keys) {
                var subGroup = group.SectionGroups[subGroupName];
                html.AddAttribute(HtmlTextWriterAttribute.Class, "group");
                html.RenderBeginTag(HtmlTextWriterTag.Tr);
                html.AddAttribute(HtmlTextWriterAttribute.Class, "idl" + indentLevel);
                html.AddAttribute(HtmlTextWriterAttribute.Colspan, "3");
                html.RenderBeginTag(HtmlTextWriterTag.Th);
                html.Write(PrettyPrintName(subGroup.SectionGroupName));
                html.RenderEndTag();
                html.RenderEndTag();
                ProcessSectionGroup(html, subGroup, indentLevel + 1, token);
            }
        }

        private static string PrettyPrintName(string name) {
            // Keeps the text after the last slash, so "system.web/authentication" shows as
            // "authentication"; a name without a slash is unchanged.
            return name.IndexOf('/') == -1 ? name : name.Substring(name.LastIndexOf('/') + 1);
        }

        private static string GetStyleSheetUrl() {
            // Create fake page needed for GetWebResourceUrl method
            using (var page = new Page()) {
                // The page exists only to resolve the embedded stylesheet's URL and is disposed
                // afterwards; the resource name must match the embedded file.
                return page.ClientScript.GetWebResourceUrl(typeof(CryptoTaskHandler), "Soldato.Web.Configuration.Encryption.Resources.styles.css");
            }
        }

    }
}
