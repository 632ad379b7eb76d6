/*
 * Represents one received email as a persisted entity that NHibernate.Search also indexes for
 * full-text search. It holds the sender name and address, subject, sent and received times, spam
 * value, raw message text, the ids of its incident and email account, and a set of attachments.
 * Sender name and address are kept as two strings and are read and written together through From,
 * which substitutes a placeholder sender when the address is empty. Attachments sit in a set that
 * AddAttachment and SetAttachments fill while skipping entries already present.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Mail;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using NHibernate.Search.Attributes;

#endregion Usings

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
   [Component]
   [Indexed]
   public class Email : EntityBase, IUseDeletionFilter
   {
      #region Constructors

      public Email( ) { }

      #endregion Constructors

      #region Properties
      /// <summary>
      /// The ID doubles as the search document id and is indexed untokenized, so it is matched as
      /// one whole term rather than split into words.
      /// </summary>
      [NHibernate.Search.Attributes.DocumentId]
      [NHibernate.Search.Attributes.Field( NHibernate.Search.Attributes.Index.UnTokenized )]
      public override long ID
      {
            get
            {
                return base.ID;
            }
            protected set
            {
                base.ID = value;
            }
      }

      public string MessageID
      {
         get { return( _messageId ); }
         set { _messageId = value; }
      }

      public long IncidentID
      {
         get { return _incidentId; }
         set { _incidentId = value; }
      }

      public long EmailAccountID
      {
         get { return _emailAccountId; }
         set { _emailAccountId = value; }
      }


      /// <summary>
      /// FromName, FromEmail, Subject and RawEmail are indexed tokenized, so searches can match
      /// single words inside them.
      /// </summary>
      [NHibernate.Search.Attributes.Field( NHibernate.Search.Attributes.Index.Tokenized )]
      public string FromName
      {
          get { return _fromName; }
          set { _fromName = value; }
      }

      [NHibernate.Search.Attributes.Field( NHibernate.Search.Attributes.Index.Tokenized )]
      public string FromEmail
      {
          get { return _fromEmail; }
          set { _fromEmail = value; }
      }

      [NHibernate.Search.Attributes.Field( NHibernate.Search.Attributes.Index.Tokenized )]
      public string Subject
      {
         get { return( _subject ); }
         set
         {
            // A null or empty subject is replaced with the NoTitle label, so the getter never
            // returns null or empty once the setter has run.
            if ( string.IsNullOrEmpty( value ) )
            {
               _subject = EmailAutomatizationLabels.NoTitle.ToString();
               return;
            }
            _subject = value;
         }
      }

      public DateTime ReceivedOn
      {
         get { return( _receivedOn ); }
         set { _receivedOn = value; }
      }

      public DateTime SentOn
      {
         get { return( _sentOn ); }
         set { _sentOn = value; }
      }

      public int Spam
      {
         get { return _spam; }
         set { _spam = value; }
      }

      [NHibernate.Search.Attributes.Field( NHibernate.Search.Attributes.Index.Tokenized )]
      public string RawEmail
      {
         get { return( _rawEmail ); }
         set { _rawEmail = value; }
      }

      public virtual ISet<Attachment> Attachments
      {
         get { return( _attachments ); }
         protected set { _attachments = value; }
      }

      /// <summary>
      /// Builds a new MailAddress on every read from the two stored strings. Setting it copies the
      /// address and display name apart. An empty address stores a fixed placeholder sender address
      /// and name instead, so the getter then yields that placeholder.
      /// </summary>
      public MailAddress From
      {
         get
         {
            return new MailAddress(_fromEmail, _fromName);
         }
         set
         {
            if (string.IsNullOrEmpty(value.Address))
            {
                _fromEmail = "no.sender@server";
                _fromName = "No Sender";
            }
            else
            {
                _fromEmail = value.Address;
                _fromName = value.DisplayName;
            }

         }
      }

      public MailAddressCollection To
      {
         get { throw (new Exception("Method not implemented yet!")); }
      }

        public bool Deleted
        {
            get;
            set;
        }

      #endregion Properties

      #region Methods

      public void ProcessUniqueElements( )
      {
      }

      /// <summary>
      /// Adds the attachment only when the set does not already contain it, as decided by the set's
      /// equality comparison.
      /// </summary>
      public void AddAttachment( Attachment attachments )
      {
         if( !_attachments.Contains( attachments ) )
         {
            _attachments.Add( attachments );
         }
      }

      /// <summary>
      /// Replaces the whole attachment set: it is cleared first, then each item goes through
      /// AddAttachment, so duplicates in the input collapse to one. Every item must be an
      /// Attachment, since the foreach casts each element to that type.
      /// </summary>
      public void SetAttachments( IEnumerable attachments )
      {
         ClearAttachments( );
         foreach ( Attachment attachment in attachments )
         {
            AddAttachment( attachment );
         }
      }

      private void ClearAttachments( )
      {
         _attachments.Clear( );
      }

      #endregion Methods

      #region Fields

      /// <summary>
      /// Backing fields for the properties above. _attachments starts as an empty HashSet, so
      /// AddAttachment and SetAttachments work on a new Email before any other set is assigned.
      /// </summary>
      private string _messageId;
      private string _fromEmail;
      private string _fromName;
      private string _subject;
      private DateTime _receivedOn;
      private DateTime _sentOn;
      private int _spam;
      private long _incidentId;
      private long _emailAccountId;
      private string _rawEmail;
      private ISet<Attachment> _attachments = new HashSet<Attachment>();

      #endregion Fields
   }
}
