/*
 * Holds per-user name and value settings as a persisted entity. It also defines two plain classes,
 * a versioned container that holds an array of recently visited items, and the item itself, which
 * records its links, when it was created and a count.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Each preference belongs to one user through User and stores a single string Value under
    /// Name. The virtual properties let the persistence layer wrap the entity.
    /// </summary>
    [Component(Name = "Identity.UserPreference")]
    public class UserPreference : EntityBase, INamedEntity
    {
        #region Private Members
        private string _name;
        private string _value;
        private User _user;
        #endregion
        #region Public Properties

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public virtual string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public virtual User User
        {
            get { return _user; }
            set { _user = value; }
        }
        #endregion
    }

    /// <summary>
    /// Version starts at "1.0" for every new instance. UserRecentItems stays null until it is
    /// assigned.
    /// </summary>
    public class UserPreferenceExt
    {
        public UserPreferenceExt()
        {
            Version = "1.0";
        }

        public String Version { get; set; }
        public UserRecentItem[] UserRecentItems { get; set; }
    }

    public class UserRecentItem
    {
        /// <summary>
        /// CreatedOn is stamped with local server time through DateTime.Now, not UTC. Count is not
        /// set here and starts at 0.
        /// </summary>
        public UserRecentItem(string url, string uri, string referrerUrl)
        {
            Url = url;
            Uri = uri;
            ReferrerUrl = referrerUrl;
            CreatedOn = DateTime.Now;
        }

        /// <summary>
        /// Leaves every property at its default: null strings, a CreatedOn of DateTime.MinValue and
        /// a Count of 0.
        /// </summary>
        public UserRecentItem()
        {
        }

        public String Url { get; set; }
        public String Uri { get; set; }
        public String ReferrerUrl { get; set; }
        public DateTime CreatedOn { get; set; }
        public Int32 Count { get; set; }
    }
}
