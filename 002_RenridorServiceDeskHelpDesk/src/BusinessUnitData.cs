/*
 * Holds the details of one business unit, its owner, as a persistent object: contact fields that
 * are trimmed and full-text indexed, plain settings, and four sets linking it to child units,
 * users, roles and categories. The sets start empty and have protected setters, so other code
 * changes them through the Add methods and SetParentBusinessUnit. AddMember, AddRole and
 * SetParentBusinessUnit also update the object on the other end of the link, so both ends agree in
 * memory. AddCategory changes only this side.
 */
using System.Collections.Generic;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Emails;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// The details of an account or team: contact data, its members, roles and categories, its
    /// place among the business units, and its e-mail account and notification. Its text fields
    /// are stored trimmed, like the template's.
    /// </summary>
    public class BusinessUnitData
    {
        /// <summary>
        /// Each text field below holds either null or a string without leading or trailing white
        /// space, because its setter trims. For example, "  Main St " is stored as "Main St", and "
        /// " becomes an empty string.
        /// </summary>
        private string _division;
        private string _mainPhone;
        private string _webSiteUrl;
        private string _fax;
        private string _otherPhone;
        private string _street;
        private string _city;
        private string _stateProvince;
        private string _postalCode;
        private string _email;
        private string _note;
        private BusinessUnit _owner;
        private BusinessUnit _parentBusinessUnit;
        /// <summary>
        /// The sets start empty so the Add methods work on a new object; the protected setters let
        /// the persistence layer put its own sets in their place.
        /// </summary>
        private ISet<BusinessUnit> _childBusinessUnits = new HashSet<BusinessUnit>();
        private ISet<User> _members = new HashSet<User>();
        private ISet<Role> _roles = new HashSet<Role>();
        private ISet<Category> _categories = new HashSet<Category>();

        /// <summary>
        /// The Add methods and SetParentBusinessUnit hand _owner to the other object, so the
        /// details need their owner before any of those is called.
        /// </summary>
        public BusinessUnitData(BusinessUnit owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Lets the persistence layer create the object without an owner and set Owner afterwards
        /// through its protected setter.
        /// </summary>
        protected BusinessUnitData()
        {
        }

        /// <summary>
        /// The business unit these details belong to.
        /// </summary>
        public virtual BusinessUnit Owner
        {
            get { return _owner; }
            protected set { _owner = value; }
        }

        [Field(Index.Tokenized)]
        public virtual string Division
        {
            get { return _division; }
            // A null value stays null; it does not become an empty string.
            set { _division = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string MainPhone
        {
            get { return _mainPhone; }
            set { _mainPhone = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string WebSiteUrl
        {
            get { return _webSiteUrl; }
            set { _webSiteUrl = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Fax
        {
            get { return _fax; }
            set { _fax = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string OtherPhone
        {
            get { return _otherPhone; }
            set { _otherPhone = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Street
        {
            get { return _street; }
            set { _street = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string City
        {
            get { return _city; }
            set { _city = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string StateProvince
        {
            get { return _stateProvince; }
            set { _stateProvince = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string PostalCode
        {
            get { return _postalCode; }
            set { _postalCode = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Email
        {
            get { return _email; }
            set { _email = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Note
        {
            get { return _note; }
            set { _note = value != null ? value.Trim() : null; }
        }

        /// <summary>
        /// Data and CustomData are stored as given, without the trimming of the fields above.
        /// </summary>
        public virtual string Data { get; set; }

        public virtual string CustomData { get; set; }

        public virtual CountryRegion CountryRegion { get; set; }

        public virtual Language Language { get; set; }

        public virtual bool AssignableTeam { get; set; }

        public virtual EmailAccount EmailAccount { get; set; }

        public virtual EmailNotification EmailNotification { get; set; }

        [ContainedIn]
        public virtual BusinessUnit ParentBusinessUnit
        {
            get { return _parentBusinessUnit; }
            protected set { _parentBusinessUnit = value; }
        }

        public virtual ISet<BusinessUnit> ChildBusinessUnits
        {
            get { return _childBusinessUnits; }
            protected set { _childBusinessUnits = value; }
        }

        public virtual ISet<User> Members
        {
            get { return _members; }
            protected set { _members = value; }
        }

        public virtual ISet<Role> Roles
        {
            get { return _roles; }
            protected set { _roles = value; }
        }

        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            protected set { _categories = value; }
        }

        /// <summary>
        /// The user's side of the membership is the one stored, so both sides are kept in step.
        /// </summary>
        public virtual void AddMember(User user)
        {
            // Adding a user who is already a member leaves the set unchanged, but the call on the
            // user's side still runs each time.
            _members.Add(user);
            user.Data.AddBusinessUnit(_owner);
        }

        /// <summary>
        /// The role's side of the link is the one stored, so both sides are kept in step.
        /// </summary>
        public virtual void AddRole(Role role)
        {
            // A duplicate role is ignored by the set, yet role.AddBusinessUnit is still called on
            // every call.
            _roles.Add(role);
            role.AddBusinessUnit(_owner);
        }

        public virtual void AddCategory(Category category)
        {
            // Only this side changes; the category is not told that it belongs to the unit.
            _categories.Add(category);
        }

        /// <summary>
        /// Moves the owner under the given parent (null for none), so both the parent and the
        /// children lists stay in step.
        /// </summary>
        public virtual void SetParentBusinessUnit(BusinessUnit parent)
        {
            // Leaving the old parent first keeps the owner out of two parents' child sets at once.
            // Moving from A to B removes it from A's children, then adds it to B's. Setting the
            // same parent again removes it and adds it back, so nothing changes.
            if (_parentBusinessUnit != null)
                _parentBusinessUnit.Data.ChildBusinessUnits.Remove(_owner);

            _parentBusinessUnit = parent;

            // With null the owner ends up detached: it is removed from the old parent and added to
            // no new one.
            if (parent != null)
                parent.Data.ChildBusinessUnits.Add(_owner);
        }
    }
}
