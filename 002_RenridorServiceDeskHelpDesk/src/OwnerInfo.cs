/*
 * Entity registered as component "Identity.OwnerInfo" that holds a name, an email and a creation
 * time in plain backing fields with no checks.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;

    using Infrastructure.Domain;
    using Infrastructure.DependencyInjection;

    [Component(Name="Identity.OwnerInfo")]
    public class OwnerInfo : EntityBase, INamedEntity
    {
        private string _name;
        /// <summary>
        /// Unlike Email and CreatedOn, Name is not virtual, so subclasses cannot override it.
        /// </summary>
        public string Name
        {
            set { _name = value; }
            get { return _name; }
        }

        private string _email;
        public virtual string Email
        {
            set { _email = value; }
            get { return _email; }
        }

        private DateTime _createdOn;
        public virtual DateTime CreatedOn
        {
            set { _createdOn = value; }
            get { return _createdOn; }
        }



    } // end class OwnerInfo

} // end namespace Renridor.ServiceDesk.HelpDesk
