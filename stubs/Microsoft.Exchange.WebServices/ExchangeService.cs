// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry here serves.
// It holds only the members that cRecibeEmail_Exchange calls, and works on a mailbox kept on this machine
// in place of an Exchange server: Url is a file: URI of a folder with one folder per user, named by the
// impersonated user's id, each with an Inbox and a DeletedItems folder of .eml files read with MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Inbox, DeletedItems }

    public enum ConnectingIdType { PrincipalName }

    public enum DeleteMode { MoveToDeletedItems }

    public class ExchangeService
    {
        public Uri Url { get; set; }
        public OAuthCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

        public FindItemsResults<Item> FindItems(WellKnownFolderName folder, ItemView view)
        {
            // The stub reads .eml files in ordinal order from a folder under Url.LocalPath named
            // by the impersonated id, where the EWS FindItems sends a request to the server.
            string sFolder = Path.Combine(Url.LocalPath, ImpersonatedUserId.Id, folder.ToString());
            return new FindItemsResults<Item>(Directory.GetFiles(sFolder, "*.eml").OrderBy(f => f, StringComparer.Ordinal)
                .Take(view.PageSize).Select(f => new Item { Id = new ItemId(f) }).ToList());
        }
    }

    public class OAuthCredentials
    {
        public OAuthCredentials(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }

    public class ImpersonatedUserId
    {
        /// <summary>
        /// The stub drops idType, unlike the EWS class, which keeps it in its IdType property.
        /// </summary>
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    public class FindItemsResults<T> : IEnumerable<T>
    {
        public FindItemsResults(List<T> items)
        {
            Items = items;
        }

        public List<T> Items { get; }

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Id of a message: the path of its .eml file.</summary>
    public class ItemId
    {
        public ItemId(string sPath)
        {
            Path = sPath;
        }

        internal string Path { get; }

        public override string ToString() => Path;
    }

    public class Item
    {
        public ItemId Id { get; set; }
    }

    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class EmailMessage : Item
    {
        public DateTime DateTimeReceived { get; private set; }
        public EmailAddress From { get; private set; }
        public string Subject { get; private set; }
        public bool HasAttachments => Attachments.Count > 0;
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        public static EmailMessage Bind(ExchangeService service, ItemId id)
        {
            MimeMessage mime = MimeMessage.Load(id.Path);
            MailboxAddress from = mime.From.Mailboxes.FirstOrDefault();
            EmailMessage message = new EmailMessage
            {
                Id = id,
                DateTimeReceived = mime.Date.LocalDateTime,
                From = from == null ? null : new EmailAddress { Name = from.Name, Address = from.Address },
                Subject = mime.Subject
            };
            foreach (MimeEntity entity in mime.Attachments)
            {
                if (entity is MimePart part)
                    message.Attachments.Add(new FileAttachment(part));
                else
                    message.Attachments.Add(new Attachment { Name = ((MessagePart)entity).Message.Subject });
            }
            return message;
        }

        public void Delete(DeleteMode deleteMode)
        {
            // The stub moves the .eml file into a DeletedItems folder beside the Inbox, where the
            // EWS Delete asks the server to move the item.
            string sDeleted = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Id.Path)), "DeletedItems");
            Directory.CreateDirectory(sDeleted);
            File.Move(Id.Path, Path.Combine(sDeleted, Path.GetFileName(Id.Path)));
        }
    }

    public class Attachment
    {
        public string Name { get; set; }
    }

    public class FileAttachment : Attachment
    {
        private readonly MimePart part;

        internal FileAttachment(MimePart part)
        {
            this.part = part;
            Name = part.FileName;
        }

        public void Load(string fileName)
        {
            using (FileStream stream = File.Create(fileName))
                part.Content.DecodeTo(stream);
        }
    }
}
