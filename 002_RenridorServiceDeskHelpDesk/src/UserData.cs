/*
 * Holds the personal and contact details of a user for full-text search. Most string setters trim
 * their input and keep null as null, so stored values carry no surrounding whitespace. The
 * category and business unit sets start empty and are rebuilt through clear-then-add methods. The
 * NHibernate Search attributes index the text fields, and ContainedIn lets changes here reach the
 * index of the entity that holds this data.
 */
using System;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.HelpDesk.Search;

using NHibernate.Search.Attributes;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Indexed]
    public class UserData
    {
    	/// <summary>
    	/// Both sets start empty, so the getters return a set before anything is assigned; only the
    	/// public Categories setter can replace one with null.
    	/// </summary>
    	private ISet<BusinessUnit> _businessUnits = new HashSet<BusinessUnit>();
        private ISet<Category> _categories = new HashSet<Category>();
        
        /// <summary>
        /// Data and CustomData are neither trimmed nor indexed, unlike the other text properties.
        /// </summary>
        public virtual string Data { get; set; }
        
        public virtual string CustomData { get; set; }
        
        private string _firstName;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string FirstName
        {
            get { return _firstName; }
            // Trimming turns "  text " into "text"; a value of only spaces becomes an empty
            // string, not null.
            set { _firstName = value != null ? value.Trim() : null ; }
        }

        private string _lastName;
		[Field(Index.Tokenized)]
		[ContainedIn]
        public virtual string LastName
        {
            get { return _lastName; }
            set { _lastName = value != null ? value.Trim() : null ; }
        }
        
        private string _description;
		[Field(Index.Tokenized)]
		[ContainedIn]
        public virtual string Description
        {
            get { return _description; }
            set { _description = value != null ? value.Trim() : null ; }
        }
        
        private string _telephoneNumber;
		/// <summary>
		/// Untokenized fields are indexed as one whole term, so a phone number is matched only by
		/// its full value and not by its parts.
		/// </summary>
		[Field(Index.UnTokenized)]
		[ContainedIn]
        public virtual string TelephoneNumber
        {
            get { return _telephoneNumber; }
            set { _telephoneNumber = value != null ? value.Trim() : null ; }
        }
		
        private string _office;
        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Office
        {
            get { return _office; }
            set { _office = value != null ? value.Trim() : null ; }
        }
        
        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }
        
        private string _email;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string Email
        {
            get { return _email; }
            // Unlike the other setters, a blank value becomes null here, so both "   " and "" are
            // stored as null, while " x " becomes "x".
            set { _email = value == null || value.Trim() == string.Empty ? null : value.Trim() ; }
        }

        private string _webPage;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string WebPage
        {
            get { return _webPage; }
            set { _webPage = value != null ? value.Trim() : null ; }
        }
        
        private string _street;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string Street
        {
            get { return _street; }
            set { _street = value != null ? value.Trim() : null ; }
        }
        
        private string _postBox;
		[Field(Index.UnTokenized)]
		[ContainedIn]
        public virtual string PoBox
        {
            get { return _postBox; }
            set { _postBox = value != null ? value.Trim() : null ; }
        }
        
        private string _city;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string City
        {
            get { return _city; }
            set { _city = value != null ? value.Trim() : null ; }
        }
        
        private string _stateProvince;
		[Field(Index.Tokenized)]
		[ContainedIn]
        public virtual string StateProvince
        {
            get { return _stateProvince; }
            set { _stateProvince = value != null ? value.Trim() : null ; }
        }
        
        private string _zipPostalCode;
		[Field(Index.UnTokenized)]
		[ContainedIn]
        public virtual string ZipPostalCode
        {
            get { return _zipPostalCode; }
            set { _zipPostalCode = value != null ? value.Trim() : null ; }
        }
        
        private string _telephoneHome;
		[Field(Index.UnTokenized)]
		[ContainedIn]
        public virtual string TelephoneHome
        {
            get { return _telephoneHome; }
            set { _telephoneHome = value != null ? value.Trim() : null ; }
        }
        
        private string _telephonePage;
		[ContainedIn]
		[Field(Index.UnTokenized)]
        public virtual string TelephonePage
        {
            get { return _telephonePage; }
            set { _telephonePage = value != null ? value.Trim() : null ; }
        }
        
        private string _telephoneMobile;
		[ContainedIn]
		[Field(Index.UnTokenized)]
        public virtual string TelephoneMobile
        {
            get { return _telephoneMobile; }
            set { _telephoneMobile = value != null ? value.Trim() : null ; }
        }
        
        private string _telephoneFax;
		[ContainedIn]
		[Field(Index.UnTokenized)]
        public virtual string TelephoneFax
        {
            get { return _telephoneFax; }
            set { _telephoneFax = value != null ? value.Trim() : null ; }
        }
        
        private string _telephoneIPPhone;
		[ContainedIn]
		[Field(Index.UnTokenized)]
        public virtual string TelephoneIPPhone
        {
            get { return _telephoneIPPhone; }
            set { _telephoneIPPhone = value != null ? value.Trim() : null ; }
        }
        
        private string _notes;
		[Field(Index.Tokenized)]
		[ContainedIn]
        public virtual string Notes
        {
            get { return _notes; }
            set { _notes = value != null ? value.Trim() : null ; }
        }
        
        private string _title;
		[ContainedIn]
		[Field(Index.Tokenized)]
        public virtual string Title
        {
            get { return _title; }
            set { _title = value != null ? value.Trim() : null ; }
        }
        
        private bool _receiveEmails;
        public virtual bool ReceiveEmails
        {
            get { return _receiveEmails; }
            set { _receiveEmails = value; }
        }
        
        private Language _language;
        public virtual Language Language
        {
        	get{ return _language; }
        	set{ _language = value; }
        }

        public virtual BusinessUnit PrimaryBusinessUnit { get; set; }
        
        private CountryRegion _countryRegion;
        public virtual CountryRegion CountryRegion
        {
        	get{ return _countryRegion; }
        	set{ _countryRegion = value; }
        }
        
        public virtual ISet<BusinessUnit> BusinessUnits
        {
            get { return _businessUnits; }
            // The setter is protected, so outside code changes this set only through
            // AddBusinessUnit and SetBusinessUnits.
            protected set { _businessUnits = value; }
        }
        
        /// <summary>
        /// The Contains check relies on the set's equality for Category, so an item equal to one
        /// already present leaves the set unchanged.
        /// </summary>
        public void AddCategory(Category categories)
        {
            if (!_categories.Contains(categories))
            {
                _categories.Add(categories);
            }
        }
        
        /// <summary>
        /// The old categories are cleared before the loop. If an element is not a Category, the
        /// cast throws with the set left partly filled, and a null argument throws after the
        /// clearing as well.
        /// </summary>
        public void SetCategories(System.Collections.IEnumerable categories)
        {
            ClearCategories();
            foreach (Category cat in categories)
            {
                AddCategory(cat);
            }
        }
        
        public void ClearCategories()
        {
            _categories.Clear();
        }
        
        public void AddBusinessUnit(BusinessUnit businessUnit)
        {
            if (!_businessUnits.Contains(businessUnit))
            {
                _businessUnits.Add(businessUnit);
            }
        }
        
        /// <summary>
        /// Clearing comes first here too, so a failing element leaves only the units added before
        /// it.
        /// </summary>
        public void SetBusinessUnits(System.Collections.IEnumerable businessUnits)
        {
            ClearBusinessUnits();
            foreach (BusinessUnit businessUnit in businessUnits)
            {
                AddBusinessUnit(businessUnit);
            }
        }
        
        /// <summary>
        /// This is private, unlike ClearCategories, so outside code can empty the business units
        /// only by passing an empty collection to SetBusinessUnits.
        /// </summary>
        private void ClearBusinessUnits()
        {
            _businessUnits.Clear();
        }
        
        /// <summary>
        /// Passes the other instance first and this one second to ObjectCloner.Clone; what gets
        /// copied depends on that method.
        /// </summary>
        public void CopyFrom(UserData otherUserData)
        {
            ObjectCloner.Clone(otherUserData, this);
        }
    }
}
