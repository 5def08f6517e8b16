using System.Web.UI;

[assembly: WebResource("Soldato.Web.Configuration.Encryption.Resources.styles.css", "text/css")]
