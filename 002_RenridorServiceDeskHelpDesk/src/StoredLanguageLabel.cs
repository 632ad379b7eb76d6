/*
 * Persistent entity that pairs a label Value with a Language, identified by a Guid and a Name.
 */
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Component(Name = "Identity.StoredLanguageLabel")]
    public class StoredLanguageLabel : EntityBase
    {
        private string _guid;
        private long _key;
        private string _value;
        private string _name;
        private Language _language;

        /// <summary>
        /// Other code cannot call new on this type directly; subclasses, including runtime proxies,
        /// can.
        /// </summary>
        protected StoredLanguageLabel()
        {
        }

        public virtual string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public virtual string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public virtual Language Language
        {
            get { return _language; }
            set { _language = value; }
        }

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
