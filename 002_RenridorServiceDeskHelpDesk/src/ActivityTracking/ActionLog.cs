/*
 * Records one logged request as an entity held in the full-text index. It stores the URL, relative
 * URL, referrer, client IP, HTTP method and status, a free-form data string, the acting user and
 * when it was created. The internal constructor stamps the creation time from the injected
 * date-time provider and the user from the identity context. The protected parameterless
 * constructor only runs the production-environment assertion and leaves both unset. Properties
 * marked Field are indexed untokenized, so searches on them match whole values.
 */
using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.ActivityTracking
{
    [ Indexed ]
    [ Component ]
    public class ActionLog : EntityBase
    {
        internal ActionLog( IDateTimeProvider dateTimeProvider, IdentityContext identityContext )
        {
            _createdOn = dateTimeProvider.CurrentTime;
            _user = identityContext.AuthenticatedUser;
        }

        protected ActionLog()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        [ DocumentId ]
        [ Field( Index.UnTokenized ) ]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        [ Field( Index.UnTokenized ) ]
        public string Url { get; set; }

        [ Field( Index.UnTokenized ) ]
        public string IP { get; set; }

        [ Field( Index.UnTokenized ) ]
        public string ReferrerUrl { get; set; }

        /// <summary>
        /// HttpStatus has no Field attribute, so it is not written to the full-text index.
        /// </summary>
        public int HttpStatus { get; set; }

        [ Field( Index.UnTokenized ) ]
        public string HttpMethod { get; set; }

        [ Field( Index.UnTokenized ) ]
        public string RelativeUrl { get; set; }

        private DateTime _createdOn;
        private string _data;
        private User _user;

        public virtual User User
        {
            get { return _user; }
            set { _user = value; }
        }

        public virtual string Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public virtual DateTime CreatedOn
        {
            get { return _createdOn; }
            protected set { _createdOn = value; }
        }
    }
}
