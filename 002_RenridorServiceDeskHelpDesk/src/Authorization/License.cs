/*
 * Represents an installed license whose key is parsed into LicenseData and checked against the
 * other licenses in the repository. Setting LicenseKey reparses Data immediately. The constraint
 * registered in the internal constructor runs Validate and turns its result into a constraint
 * violation. Validate checks the key signature, then walks every stored license to reject
 * duplicate license GUIDs and to compare total named users with total named licenses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    [Component]
    public class License : EntityBase
    {
        private readonly LicenseCryptographicSignatureVerifier _licenseCryptographicSignatureVerifier;
        private readonly LicenseKeyFormatProvider _licenseKeyFormatProvider;
        private string _licenseKey;

        private DateTime _installedOn;
        private LicenseData _data = new LicenseData();

        private bool _active;

        private ISet<User> _namedUsers;

        /// <summary>
        /// Starts with an empty key and no named users, stamps InstalledOn with the current time
        /// from the container's IDateTimeProvider, and registers the validity constraint. Only
        /// instances built here carry that constraint.
        /// </summary>
        internal License(LicenseCryptographicSignatureVerifier licenseCryptographicSignatureVerifier, LicenseKeyFormatProvider licenseKeyFormatProvider)
        {
            _licenseCryptographicSignatureVerifier = licenseCryptographicSignatureVerifier;
            _licenseKeyFormatProvider = licenseKeyFormatProvider;

            _namedUsers = new HashSet<User>();
            _licenseKey = string.Empty;

            var dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();
            
            InstalledOn = dateTimeProvider.CurrentTime;

            EntityConstraints.Add(new EntityConstraint(CheckThatLicenseIsValid));
        }

        protected License()
        {
            // This constructor assigns nothing and registers no constraint; it only asserts that
            // the process is not running in the production environment.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        /// <summary>
        /// Gets the data read from the license key.
        /// </summary>
        public virtual LicenseData Data
        {
            get
            {
                return _data;
            }
        }

        /// <summary>
        /// Gets or sets the license key.
        /// </summary>
        /// <value>The license key.</value>
        public virtual string LicenseKey
        {
            get { return _licenseKey; }
            set
            {
                // The key is stored before parsing, so Data is recomputed from the new key on
                // every assignment.
                _licenseKey = value;

                _data = ComputeLicenseData();
            }
        }

        public virtual DateTime InstalledOn
        {
            get { return _installedOn; }
            set { _installedOn = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the license is currently active.
        /// </summary>
        public virtual bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        /// <summary>
        /// Gets or sets the named users.
        /// </summary>
        /// <value>The named users.</value>
        public virtual ISet<User> NamedUsers
        {
            get { return _namedUsers; }
            protected set { _namedUsers = value; }
        }
        

        /// <summary>
        /// Replaces the contents of the existing set rather than swapping the set. Every element
        /// must be a User, or the foreach cast throws. Duplicates collapse because the target is a
        /// set.
        /// </summary>
        public virtual void SetNamedUseres(IEnumerable namedUsers)
        {
            _namedUsers.Clear();
            foreach (User namedUser in namedUsers)
            {
                _namedUsers.Add(namedUser);
            }
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        public virtual LicenseValidationResult Validate()
        {
			// An empty key with zero named licenses passes without a signature check.
			if (String.IsNullOrEmpty(_licenseKey) && Data.NamedLicenses == 0)
                return LicenseValidationResult.LicenseOK;

            // A bad signature returns LicenseKeyInvalid before any repository access.
            bool licenceKeyIsValid = _licenseKeyFormatProvider.LicenseKeyHasValidSignature(_licenseKey, _licenseCryptographicSignatureVerifier);
            if (licenceKeyIsValid)
            {
                ComputeLicenseData();
            }
            else
            {
                return LicenseValidationResult.LicenseKeyInvalid;
            }


            // ziskani poctu existujicich use. v databazi
            int namedUsers = 0;
            int numberOfLicences = 0;
            List<Guid> guids = new List<Guid>();

            //ziskani informaci o nove pridavane licenci
            if (IsNew)
            {
                guids.Add(Data.LicenseGuid);
                namedUsers += NamedUsers.Count;
                numberOfLicences += Data.NamedLicenses;
            }

            //porovnani jiz existujicich LicensD v DB
            LicenseRepository repository = IoC.Container.Resolve<LicenseRepository>();
            foreach (License license in repository.GetAllOrDefault())
            {
                // Each other license's GUID is checked against every GUID gathered so far, so a
                // repeat between two stored licenses also returns DuplicateGUID. The record
                // matching this ID adds the in-memory GUID without a check. Its counts, like those
                // of all others, come from the loaded instance.
                if (license.ID != this.ID)
                {
                    if (guids.Contains(license.Data.LicenseGuid))
                    {
                        Logger.Warn(this, "Invalid licence GUID. Licence has already been added or it is invalid.");
                        return LicenseValidationResult.DuplicateGUID;
                    }
                    guids.Add(license.Data.LicenseGuid);
                }
                else
                {
                    guids.Add(Data.LicenseGuid);
                }
                namedUsers += license.NamedUsers.Count;
                numberOfLicences += license.Data.NamedLicenses;
            }

            if (namedUsers > numberOfLicences)
                return LicenseValidationResult.TooManyNamedUsers;

            // Even when the totals fit, this license alone may not have more named users than its
            // own named-license count.
            if (NamedUsers.Count > Data.NamedLicenses)
                return LicenseValidationResult.TooManyNamedUsers;

            return LicenseValidationResult.LicenseOK;
        }

        private LicenseData ComputeLicenseData()
        {
            return LicenseData.FromXml(_licenseKeyFormatProvider.GetLicenseKeyXmlData(_licenseKey));
        }

        /// <summary>
        /// Maps TooManyNamedUsers, LicenseKeyInvalid and DuplicateGUID to their labelled
        /// violations. Any other result is treated as not violated.
        /// </summary>
        private ConstraintViolation CheckThatLicenseIsValid()
        {
            LicenseValidationResult validationResult = Validate();
            if (validationResult == LicenseValidationResult.TooManyNamedUsers)
                return new ConstraintViolation(LicenseValidationLabels.NamedUserExceededLiceses);

            if (validationResult == LicenseValidationResult.LicenseKeyInvalid)
                return new ConstraintViolation(LicenseValidationLabels.EnterCorrectLicenseKey);

            if (validationResult == LicenseValidationResult.DuplicateGUID)
                return new ConstraintViolation(LicenseValidationLabels.InvalidLicenceGUID);


            return ConstraintViolation.NotViolated;
        }
    }
}
