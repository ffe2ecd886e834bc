/*
 * Downloads file attachments from the Inbox of a mailbox on Exchange Online through Exchange Web
 * Services, using an app-only OAuth token and impersonation of the target user. Connect must
 * succeed first, because it builds the token, URL, credentials and impersonated user that
 * DescargaEmails and CountEmails rely on through the shared exchange field and the bConected flag.
 * DescargaEmails saves the allowed attachments under a base path and then moves each processed
 * message to Deleted Items. Status flows back through iRS and sError rather than through
 * exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;

namespace RecibeEmail_Exchange
{
    public class cRecibeEmail_Exchange
    {
        private ExchangeService exchange = new ExchangeService();
        /// <summary>
        /// Result code: 0 after a reset, -1 after a failed connection or when DescargaEmails gets
        /// no search result.
        /// </summary>
        public int iRS;
        /// <summary>
        /// Running log as well as error text: progress lines are appended during Connect and
        /// DescargaEmails, and only Connect or Desconectar clear it.
        /// </summary>
        public string sError = "";
        public bool bConected = false;

        public async System.Threading.Tasks.Task Connect(string user, string password, string tsURL)
        {
            try
            {
                if (iRS != 0)
                    iRS = 0;

                if (sError != "")
                    sError = "";

                // Desconectar sets exchange to null, so a reconnect on the same instance needs a
                // new service object here.
                if (exchange == null)
                    exchange = new ExchangeService();

                //Parámetros necesarios para obtener el Token y acceder a la cuenta de correo (por separado)

                //tenantId: Directory (tenant) ID
                //clientId: Application (client) ID
                //clientSecret: Se obtiene de la ficha en Azure (AD) dentro de la sección "Certificates and secrets"

                //URL de Documentación útil para entender el flujo de autenticación por medio de tokens y accesos a cuentas
                //https://learn.microsoft.com/en-us/dotnet/api/microsoft.exchange.webservices.data.exchangeservice.hostname?view=exchange-ews-api
                //https://learn.microsoft.com/en-us/exchange/client-developer/exchange-web-services/authenticate-an-ews-application-by-using-oauth
                //https://learn.microsoft.com/en-us/exchange/managing-access-to-resources-in-exchange-online/managing-application-permissions-for-ews-applications
                //https://learn.microsoft.com/es-es/exchange/client-developer/exchange-web-services/impersonation-and-ews-in-exchange
                //https://github.com/OfficeDev/Exchange-Samples/blob/main/ews/ExchOAuthAccess/ExchOAuthAccess/Program.cs
                //https://github.com/OfficeDev/Exchange-Samples/blob/main/ews/Impersonation/Program.cs

                var clientSecret = Environment.GetEnvironmentVariable("EXCHANGE_CLIENT_SECRET");   // Value
                var tenantId = Environment.GetEnvironmentVariable("EXCHANGE_TENANT_ID");           // Directory (tenant) ID
                var clientId = Environment.GetEnvironmentVariable("EXCHANGE_CLIENT_ID");           // Application (client) ID
                // Missing variables are not checked here, and any exception from building the
                // client or getting the token lands in the catch below.
                var authorityHost = Environment.GetEnvironmentVariable("EXCHANGE_AUTHORITY_HOST") ?? "https://login.microsoftonline.com/";

                //Generado Token para acceso

                var app = ConfidentialClientApplicationBuilder.Create(clientId)
                          .WithClientSecret(clientSecret)
                          .WithAuthority(authorityHost, tenantId)
                          .Build();

                // The .default scope asks for the application permissions already granted to the
                // app, as the client credentials flow requires.
                string[] scopes = { "https://outlook.office365.com/.default" };

                // App-only token: no user signs in, so access to the mailbox comes from the
                // impersonation set below.
                var result = await app.AcquireTokenForClient(scopes).ExecuteAsync();

                exchange.Url = new Uri(tsURL);
                sError += "URL: " + exchange.Url?.ToString() + "\n";
                exchange.Credentials = new OAuthCredentials(result.AccessToken);

                //Configurado para acceso para Exchange Online

                exchange.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.PrincipalName, user);
                sError += "user: " + user + "\n";
                // X-AnchorMailbox routes the request to the impersonated mailbox's server; it is set
                // by key, so a later call to Connect on the same instance replaces it.
                exchange.HttpHeaders["X-AnchorMailbox"] = user;

                // bConected is set only after every step above has finished without an exception.
                if (exchange != null)
                    bConected = true;

            }
            catch (Exception e)
            {
                // The message is appended to the log lines already written, so the URL and user
                // stay visible next to the error.
                sError += e.Message + "\n";
                bConected = false;
                iRS = -1;
            }

        }

        public void Desconectar()
        {
            // Does nothing when not connected, so the log of a failed Connect survives a call
            // here.
            if (bConected)
            {
                exchange = null;
                bConected = false;
                iRS = 0;
                sError = "";
            }

        }

        public bool DescargaEmails(string tsBasePath, string tsExtensionesPermitidas, string tsRemitentesIgnorar)
        {

            // Configuración para usar TLS 1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            sError += "Entra a descargaEmails \n";
            if (exchange != null && bConected == true)
            {
                sError += "Existe el objeto exchange y está conectado \n";
                // Reads at most 50 items per call, so a fuller Inbox needs repeated calls to be
                // emptied.
                FindItemsResults<Item> emailItems = exchange.FindItems(WellKnownFolderName.Inbox, new ItemView(50));

                if (emailItems == null)
                {
                    sError += "No hay correos en la cuenta \n";
                    iRS = -1;
                    return false;

                }

                // code to process messages

                sError += "Comienza a descargar todos \n";
                foreach (Item item in emailItems)
                {
                    // Bind loads the full message, which gives access to the sender and the
                    // attachment collection.
                    EmailMessage message = EmailMessage.Bind(exchange, item.Id);

                    String msg = message.DateTimeReceived.ToString() + " - " + message.From?.Name + "(" + message.From?.Address + ") " + message.Subject + ", " + (message.HasAttachments ? "Yes" : "No") + "," + message.Id.ToString();
                    sError += msg + "\n";

                    // The list is split on commas, semicolons and white space, and the sender must
                    // match a whole entry. A message without a sender, such as a draft, is not ignored.
                    if (tsRemitentesIgnorar.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Contains(message.From?.Address))
                    {
                        message.Delete(DeleteMode.MoveToDeletedItems);
                        continue;
                    }

                    // A null base path skips saving, but the message is still moved to Deleted
                    // Items below.
                    if (tsBasePath != null && message.HasAttachments)
                    {
                        foreach (Attachment attachment in message.Attachments)
                        {
                            if (attachment is FileAttachment)
                            {
                                FileAttachment fileAttachment = attachment as FileAttachment;

                                // Path is base path + timestamp + ";" + sender + "\" + file name,
                                // and the base path is joined directly, so it needs a trailing
                                // separator. Each attachment takes its own timestamp to a
                                // ten-thousandth of a second, so attachments of one message can
                                // land in different folders.
                                string tsFileName = tsBasePath + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ";" + NombreArchivoValido(message.From?.Address) + @"\" + NombreArchivoValido(fileAttachment.Name);
                                sError += "Comienza a descargar adjuntos" + tsFileName + " \n";
                                sError += "Path.GetExtension: " + Path.GetExtension(tsFileName).Replace(".", "").ToUpper() + "\n";
                                // Tests whether the upper-cased extension, without its dot,
                                // appears in the allowed string; for example "PDF" is found in
                                // "PDF,XLSX".
                                if (tsExtensionesPermitidas.Contains(Path.GetExtension(tsFileName).Replace(".", "").ToUpper()))
                                {
                                    sError += "Path.GetDirectoryName: " + Path.GetDirectoryName(tsFileName) + "\n";
                                    if (!Directory.Exists(Path.GetDirectoryName(tsFileName)))
                                    {
                                        sError += "No existe el directorio " + Path.GetDirectoryName(tsFileName);
                                        Directory.CreateDirectory(Path.GetDirectoryName(tsFileName));
                                        sError += "Se crea el directorio " + Path.GetDirectoryName(tsFileName);
                                    }

                                    // Writes the attachment content to the file at this path.
                                    fileAttachment.Load(tsFileName);
                                    sError += "Se guarda archivo " + tsFileName;
                                }
                            }
                        }
                    }
                    // Every message that reaches this point is moved to Deleted Items, whether or
                    // not any attachment was saved.
                    message.Delete(DeleteMode.MoveToDeletedItems);
                    sError += "borra el correo";
                }


            }
            // Returns false when not connected, as nothing was downloaded.
            return bConected;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and maps null to an
        /// empty string. A name made only of dots and spaces, such as "..", has its dots replaced,
        /// giving "__", so it cannot point at the current or parent directory.
        /// </summary>
        private static string NombreArchivoValido(string nombre)
        {
            string sNombre = nombre ?? "";
            foreach (char c in Path.GetInvalidFileNameChars())
                sNombre = sNombre.Replace(c, '_');
            if (sNombre.Length > 0 && sNombre.Trim('.', ' ') == "")
                sNombre = sNombre.Replace('.', '_');
            return sNombre;
        }

        public int CountEmails()
        {
            if (exchange != null && bConected)
            {
                // The view caps the result at 100, so a larger Inbox still reports 100.
                return exchange.FindItems(WellKnownFolderName.Inbox, new ItemView(100)).Items.Count;
            }
            return 0;
        }

    }
}
