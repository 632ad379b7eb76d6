/*
 * Imports mail from chosen IMAP folders into the email repository, one message per Read call. The
 * constructor connects, authenticates and fixes the folder list. Read walks those folders, lists
 * each one's UIDs and skips messages whose MessageID is already stored; CreateEmail downloads,
 * parses and saves the rest in a transaction. Delete removes the message Read last returned,
 * Delete(int) purges old mail from every chosen folder, and Dispose closes both clients. The
 * folder and UID queues carry state between calls, so Read resumes where it stopped.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using LumiSoft.Net.IMAP;
using LumiSoft.Net.IMAP.Client;
using LumiSoft.Net.TCP;
using Net.Mail;
using Net.Mime;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
  public class ImapEmailReader : IDisposable
  {
    /// <summary>
    /// Resolved from the container once, when the reader is constructed.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();
    private readonly EmailRepository _emailRepository = IoC.Container.Resolve<EmailRepository>();
    private readonly IEntityFactory _entityFactory = IoC.Container.Resolve<IEntityFactory>();
    private readonly IDataRepository _dataRepository = IoC.Container.Resolve<IDataRepository>();

    #region "Private variables"

    /// <summary>
    /// Here _pop only parses message lines into MIME entities, and Dispose uses it as its
    /// not-yet-disposed flag.
    /// </summary>
    private Pop3Client _pop;
    private IMAP_Client _imap;
    /// <summary>
    /// _folders drains as Read advances, while _chosenFolders keeps the full list for Delete(int);
    /// _uids holds the unread UIDs of _folder, and _uid holds the UID last returned.
    /// </summary>
    private Queue<string> _folders;
    private Queue<string> _uids;
    private string _folder;
    private string[] _chosenFolders;
    private string _uid;

    #endregion

    #region "Constructor(s)"

    public ImapEmailReader(string server, int port, bool useSsl, string username, string password, string folders)
    {
      _pop = new Pop3Client(server, port, useSsl, username, password);
      _imap = new IMAP_Client();

      Logger.Info(this, "Start IMAP connect and authenticate. Server:[{0}] , Port:[{1}] , Use SSL:[{2}] , Username:[{3}]", server, port, useSsl, username);

      _imap.Connect(server, port, useSsl);

      try
      {
        _imap.Authenticate(username, password);
      }
      catch
      {
        // The refused connection is closed, as the caller gets no reader to dispose.
        _imap.Dispose();
        throw;
      }

      Logger.Info(this, "Successfully finished IMAP connect and authenticate");

      _folders = new Queue<string>();
      // Names match after trimming and ignoring case, and are queued in the server's folder order
      // rather than the given one. Targets absent on the server are skipped silently, and the
      // break queues each server folder once even if several targets match it.
      string[] targets = folders.Split(';');
      foreach (string folder in _imap.GetFolders())
      {
        foreach (string target in targets)
        {
          if (String.Compare(target.Trim(), folder.Trim(), true) == 0)
          {
            _folders.Enqueue(folder);
            break;
          }
        }
      }
      _chosenFolders = _folders.ToArray();
    }

    #endregion

    #region "Methods"

    public Email Read()
    {
      while (true)
      {
        // A null _folder means the next folder must be selected and all its UIDs listed.
        if (_folder == null)
        {
          if (_folders.Count == 0)
          {
            return null;
          }

          _folder = _folders.Dequeue();
          _imap.SelectFolder(_folder);
          IMAP_SequenceSet seq = new IMAP_SequenceSet();
          seq.Parse("1:*");

          _uids = new Queue<string>();
          foreach (IMAP_FetchItem item in _imap.FetchMessages(seq, IMAP_FetchItem_Flags.UID, false, false))
          {
            _uids.Enqueue(item.UID.ToString());
          }
        }

        // Once no folders remain, Read returns null, and it keeps returning null on later calls.
        if (_uids.Count == 0)
        {
          if (_folders.Count == 0)
          {
            return null;
          }

          _folder = null;
          continue;
        }

        string uid = _uids.Dequeue();
        // The key joins the server's UIDValidity and the UID with a space; for example, 5 and 42
        // give "5 42".
        Email email = _emailRepository.GetByMessageID(_imap.UIDValidity + " " + uid);
        if (email != null)
        {
          continue;
        }

        // A null from CreateEmail, whether after a parse failure or an error, only moves the loop
        // on to the next UID.
        email = CreateEmail(uid);
        if(email != null)
        {
          _uid = uid;
          return email;
        }
      }
    }

    /// <summary>
    /// Removes the message last returned by Read from its folder.
    /// </summary>
    public void Delete()
    {
      // Call only after Read has returned an email: _uid is set only then, and it names a message
      // in the folder Read last selected.
      IMAP_SequenceSet seq = new IMAP_SequenceSet();
      seq.Parse(_uid);
      Logger.Info(this, "Start deleting the IMAP message with uid:[{0}] from folder:[{1}]", _uid, _folder);
      _imap.DeleteMessages(seq, true);
    }

    /// <summary>
    /// Removes every message of the chosen folders that the server received over days days ago,
    /// whether or not it was imported; the day count starts at midnight of the day received.
    /// </summary>
    public void Delete(int days)
    {
      foreach (string folder in _chosenFolders)
      {
        _imap.SelectFolder(folder);
        IMAP_SequenceSet seq = new IMAP_SequenceSet();
        seq.Parse("1:*");
        List<string> uids = new List<string>();
        foreach (IMAP_FetchItem item in _imap.FetchMessages(seq, IMAP_FetchItem_Flags.UID | IMAP_FetchItem_Flags.InternalDate, false, false))
        {
          // With days 2, a message received at 15:00 on the 10th qualifies once the time passes
          // the midnight that starts the 12th; with days 0, nearly all mail received before now
          // qualifies.
          if (item.InternalDate.Date.AddDays(days) < _dateTimeProvider.CurrentTime)
          {
            uids.Add(item.UID.ToString());
          }
        }
        // All old UIDs of a folder go into one comma-joined set, so each folder needs at most one
        // delete request.
        if (uids.Count > 0)
        {
          Logger.Info(this, "Start deleting [{0}] IMAP messages from folder:[{1}] in restriction Delete(int days=[{2}])", uids.Count, folder, days);
          IMAP_SequenceSet old = new IMAP_SequenceSet();
          old.Parse(string.Join(",", uids.ToArray()));
          _imap.DeleteMessages(old, true);
        }
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      // A second Dispose does nothing, because _pop is then null.
      if (_pop != null)
      {
        _pop.Dispose();
        _imap.Disconnect();
        _imap.Dispose();
        _pop = null;
        _imap = null;
      }
    }

    #endregion

    private Email CreateEmail(string uid)
    {
      try
      {
        IMAP_SequenceSet seq = new IMAP_SequenceSet();
        seq.Parse(uid);
        IMAP_FetchItem[] items = _imap.FetchMessages(seq, IMAP_FetchItem_Flags.Message, false, true);
        if (items.Length > 0)
        {

          IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
          using (ITransaction transaction = unitOfWork.BeginTransaction())
          {

            // ASCII decoding turns every byte above 127 into a question mark, so the stored raw
            // text and the parsed fields lose non-ASCII characters.
            ASCIIEncoding encoder = new ASCIIEncoding();
            string rawEmail = encoder.GetString(items[0].MessageData);

            Email email = _entityFactory.CreateEntity<Email>();
            email.MessageID = _imap.UIDValidity + " " + uid;

            bool emailParsingFailed = false;
            try
            {
              string[] lines = rawEmail.Split(new string[] { "\r\n" }, StringSplitOptions.None);

              MimeEntity root = _pop.RetrMimeEntity(lines);

              MailMessageEx data = root.ToMailMessageEx();
              email.FromName = data.From.DisplayName;
              email.FromEmail = data.From.Address;
              email.ReceivedOn = _dateTimeProvider.CurrentTime;
              email.Subject = data.Subject;
              // If reading DeliveryDate throws, the current time stands in, and the parsed sender
              // and subject are kept.
              try
              {
                email.SentOn = data.DeliveryDate;
              }
              catch
              {
                email.SentOn = _dateTimeProvider.CurrentTime;
              }
            }
            catch (Exception ex)
            {
              // The email is still saved, with placeholders and the raw text, so its MessageID
              // makes later Read calls skip it; returning null keeps it from the caller.
              email.FromName = "n/a";
              email.FromEmail = "n/a";
              email.Subject = "n/a";
              email.SentOn = _dateTimeProvider.CurrentTime;
              email.ReceivedOn = _dateTimeProvider.CurrentTime;
              emailParsingFailed = true;
              Logger.Info(this, ex, "Failed to parse the email with uid:[{0}]", uid);

            }

            email.RawEmail = rawEmail;
            _dataRepository.Add(email);
            transaction.Commit();

            Logger.Info(this, "Successfully finished write in databse email entity. FromName:[{0}] , FromEmail:[{1}] , Subject:[{2}] , MessageID:[{3}] , ReceivedOn:[{4}]",
                        email.FromName, email.FromEmail, email.Subject, email.MessageID, email.ReceivedOn);
            if (emailParsingFailed)
            {
              return null;
            }
            return email;
          }
        }
        else
        {
          Logger.Info(this, "No message to read for email with uid:[{0}]", uid);
        }
        return null;
      }
      catch (Exception ex)
      {
        Logger.Error(this, ex, "Exception while reading email with uid:[{0}]", uid);
        return null;
      }
    }

    #endregion
  }
}
