/*
 * Persistent entity that pairs a Guid with a string value; the parameterless constructor leaves
 * both unset, and the other constructor fills both.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    [Component]
    internal class Option : EntityBase
    {
        private Guid _guid;
        private string _value;

        public Option()
        {}

        public Option(Guid guid, string value)
        {
            _guid = guid;
            _value = value;
        }

        public virtual Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public virtual string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
