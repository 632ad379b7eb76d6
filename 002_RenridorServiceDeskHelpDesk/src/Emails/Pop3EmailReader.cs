/*
 * Reads mail from a POP3 mailbox and stores each message that is not yet in the database as an
 * Email entity. The constructor logs in and takes one snapshot of the mailbox with STAT, LIST and
 * UIDL. FindNewEmail walks that snapshot with a cursor and skips unique ids the repository already
 * holds. Delete acts on the message where the cursor stopped. Disposing sends QUIT, which is when
 * a POP3 server carries out the deletions marked in the session.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.Net.Mime;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Core;
using Net.Mail;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    public class Pop3EmailReader : IDisposable
    {
        private Pop3Client _pop;
        /// <summary>
        /// LIST and UIDL are taken once in the constructor, so messages that arrive later are not
        /// seen by this reader.
        /// </summary>
        private List<Pop3ListItem> _list;
        private List<Pop3UidlItem> _uidl;

        /// <summary>
        /// Cursor into _list, shared by FindNewEmail and Delete(); -1 means before the first
        /// message.
        /// </summary>
        private int _messageIndex;
        private readonly IDateTimeProvider _dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();
        private readonly EmailRepository _emailRepository = IoC.Container.Resolve<EmailRepository>();
		private readonly IEntityFactory _entityFactory = IoC.Container.Resolve<IEntityFactory>();
        private readonly IDataRepository _dataRepository = IoC.Container.Resolve<IDataRepository>();
        
            
        public Pop3EmailReader(string server, int port, bool useSsl, string username, string password)
        {
            _pop = new Pop3Client(server, port, useSsl, username, password);
			Logger.Info(this, "Start POP3 authenticate. Server:[{0}] , Port:[{1}] , Use SSL:[{2}] , Username:[{3}]", server, port, useSsl, username);
            try
            {
                _pop.Authenticate();
            }
            catch
            {
                // The refused connection is closed, as the caller gets no reader to dispose.
                _pop.Dispose();
                throw;
            }
			Logger.Info(this, "Successfully finished POP3 authenticate");
			

			Logger.Info(this, "Start executes the POP3 STAT command.");
			_pop.Stat();
			Logger.Info(this, "Successfully finished executes the POP3 STAT command.");
			
			Logger.Info(this, "Start executes the POP3 List command.");
            _list = _pop.List();
			Logger.Info(this, "Successfully finished executes the POP3 List command and read [{0}] emails.", _list.Count);			
			// The UIDL values are the stable keys stored as MessageID, because POP3 list numbers
			// only identify a message within one session.
			_uidl = _pop.Uidl();
            ResetReader();
        }

        public void ResetReader()
        {
            _messageIndex = -1;
        }

        /// <summary>
        /// Returns the next message whose unique id is not yet stored, after saving it, or null
        /// once the list is used up. The cursor then stays past the end, so later calls keep
        /// returning null until ResetReader. Listed messages with no UIDL entry, and ones already
        /// in the database, are stepped over.
        /// </summary>
        public Email FindNewEmail()
        {
            while (++_messageIndex < _list.Count)
            {
                Pop3ListItem listItem = _list[_messageIndex];
                Pop3UidlItem uid = _uidl.Find(delegate(Pop3UidlItem item) { return item.MessageId == listItem.MessageId; });
                if (uid != null)
                {
                    //test if email already exists in Database
                    Email email = _emailRepository.GetByMessageID(uid.Value);
                    if (email == null)
                    {
                        email = CreateEmail(listItem, uid);
                        // A null here means CreateEmail failed, or it saved the message with "n/a"
                        // fields; either way the loop goes on to the next message. A saved one is
                        // skipped on later runs because GetByMessageID then finds it.
                        if (email == null)
                        {
                            if (_messageIndex < _list.Count) { continue; }
                            else { return null; }
                        }
                        else { return email; }
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Marks the message at the cursor for deletion. With the cursor at -1 or past the end, the
        /// list index throws, so call this only after FindNewEmail has returned an email.
        /// </summary>
        public void Delete()
        {
            //delete email from server
            Pop3ListItem listItem = _list[_messageIndex];
			Logger.Info(this, "Start executes the POP3 DELE command on Pop3ListItem item:[{0}]", listItem.MessageId);            
			_pop.Dele(listItem);
			Logger.Info(this, "Successfully finished executes the POP3 DELE command ");                        
        }

        /// <summary>
        /// Marks every listed message for deletion whose delivery day plus days is before the
        /// current time. Example: a message delivered at 15:00 with days = 30 gets midnight at the
        /// start of the 30th day after, and it is deleted once the clock passes that. Each message
        /// is downloaded in full to read its date.
        /// </summary>
        public void Delete(int days)
        {
            foreach (Pop3ListItem listItem in _list)
            {
                MailMessageEx message = _pop.RetrMailMessageEx(listItem);
                DateTime itemDate;
                try
                {
                    itemDate = message.DeliveryDate.Date.AddDays(days);
                }
                catch
                {
                    // A message without a readable delivery date is kept, and the rest are still
                    // checked.
                    continue;
                }
                if (itemDate < _dateTimeProvider.CurrentTime)
                {
					Logger.Info(this, "Start executes the POP3 DELE command on Pop3ListItem item:[{0}] in restriction Delete(int days=[{1}])", listItem.MessageId, days);
                	_pop.Dele(listItem);
					Logger.Info(this, "Successfully finished executes the POP3 DELE command in restriction Delete(int days=[{0}])", days);
                }
            }
        }

        /// <summary>
        /// QUIT ends the session, and that is when the server removes the messages marked with
        /// DELE. Clearing _pop makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_pop != null)
            {
                // No RSET before QUIT: it would cancel every DELE marked in this session.
                _pop.Noop();
                _pop.Quit();

                _pop.Dispose();
                ResetReader();
                _pop = null;
            }
        }

        #region private functions

        /// <summary>
        /// Downloads the message, stores it in its own transaction and returns it, or returns null
        /// when parsing or storing fails. The raw text is the retrieved lines with CRLF after each
        /// one, so the lines "A" and "B" become "A\r\nB\r\n".
        /// </summary>
        private Email CreateEmail(Pop3ListItem listItem, Pop3UidlItem uid)
        {
            try
            {
                bool emailParsingFailed = false;
                Email email = _entityFactory.CreateEntity<Email>();
                string[] lines = _pop.RetrLines(listItem);
                StringBuilder sb = new StringBuilder();
                foreach (string line in lines)
                {
                    sb.Append(line);
                    sb.Append("\r\n");
                }
                email.RawEmail = sb.ToString();
                email.MessageID = uid.Value;

                using (ITransaction transaction = IoC.Container.Resolve<IUnitOfWork>().BeginTransaction())
                {
                    try
                    {
                        var mimeEntity = _pop.RetrMimeEntity(lines);
                        var parentEmail = mimeEntity.ToMailMessageEx();
                        email.FromName = parentEmail.From.DisplayName;
                        email.FromEmail = parentEmail.From.Address;                        
                        email.ReceivedOn = _dateTimeProvider.CurrentTime;
                        email.Subject = parentEmail.Subject;
                        // A missing or unreadable delivery date falls back to the receive time
                        // instead of failing the whole parse.
                        try
                        {
                            email.SentOn = parentEmail.DeliveryDate;
                        }
                        catch
                        {
                            email.SentOn = _dateTimeProvider.CurrentTime;
                        }
                    }
                    catch(Exception ex)
                    {
                        email.FromName = "n/a";
                        email.FromEmail = "n/a";
                        email.Subject = "n/a";
                        email.SentOn = _dateTimeProvider.CurrentTime;
                        email.ReceivedOn = _dateTimeProvider.CurrentTime;
                        emailParsingFailed = true;
						Logger.Info(this, ex, "Failed to parse the email with uid:[{0}]", uid);
                    }
                    _dataRepository.Add(email);
                    transaction.Commit();
					Logger.Info(this, "Successfully finished write in databse email entity. FromName:[{0}] , FromEmail:[{1}] , Subject:[{2}] , MessageID:[{3}] , ReceivedOn:[{4}]", email.FromName, email.FromEmail, email.Subject, email.MessageID, email.ReceivedOn);
                    return emailParsingFailed ? null : email;
                }
            }
            catch (Exception e)
            {
				Logger.Error(this, e, "Exception while reading email with subject id:[{0}], uid:[{1}]", listItem.MessageId.ToString(), uid.MessageId.ToString());                
                return null;
            }
        }
        #endregion
    }
}
