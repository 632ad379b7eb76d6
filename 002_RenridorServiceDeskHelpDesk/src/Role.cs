using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Attr = NHibernate.Search.Attributes;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// A Role is a domain object that controls access to the HelpDesk system.
    /// </summary>
    [Component]
    [Indexed]
    public class Role : EntityBase, INamedEntity, IInitializable, IUseDeletionFilter
    {
        #region Instance fields

        /// <summary>
        /// The sets start empty and not null, so the add and clear methods work before any data is
        /// loaded.
        /// </summary>
        private ISet<Permission> _permissions = new HashSet<Permission>();
        private ISet<BusinessUnit> _businessUnits = new HashSet<BusinessUnit>();
        private ISet<IncidentTemplate> _incidentTemplates = new HashSet<IncidentTemplate>();
        private ISet<WorkOrderTemplate> _workOrderTemplates = new HashSet<WorkOrderTemplate>();
        private ISet<UserTemplate> _userTemplates = new HashSet<UserTemplate>();
        private ISet<BusinessUnitTemplate> _businessUnitTemplates = new HashSet<BusinessUnitTemplate>();

        private string _name;
        private string _description;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the ID of the Role.
        /// </summary>
        [Attr.Field(Attr.Index.UnTokenized)]
        [DocumentId]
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

        /// <summary>
        /// Gets or sets the name of the role.  This is used to identify it anywhere you need to get to the IEntitlementData.
        /// </summary>
        [Attr.Field(Attr.Index.Tokenized)]
        public virtual string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Names are stored trimmed, and null stays null.
                _name = value != null ? value.Trim() : null;
            }
        }

        /// <summary>
        /// Gets or sets a description for the role.
        /// </summary>
        [Attr.Field(Attr.Index.Tokenized)]
        public virtual string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value != null ? value.Trim() : null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if a role is still active or available to be used.
        /// </summary>
        public virtual bool Active { get; set; }

        /// <summary>
        /// Gets or sets the business units.
        /// </summary>
        /// <value>The business units.</value>
        public virtual ISet<BusinessUnit> BusinessUnits
        {
            get
            {
                return _businessUnits;
            }
            protected set
            {
                _businessUnits = value;
            }
        }

        /// <summary>
        /// Gets or sets the incident templates.
        /// </summary>
        /// <value>The incident templates.</value>
        public virtual ISet<IncidentTemplate> IncidentTemplates
        {
            get
            {
                return _incidentTemplates;
            }
            protected set
            {
                _incidentTemplates = value;
            }
        }

        /// <summary>
        /// Gets or sets the work order templates.
        /// </summary>
        /// <value>The work order templates.</value>
        public virtual ISet<WorkOrderTemplate> WorkOrderTemplates
        {
            get
            {
                return _workOrderTemplates;
            }
            protected set
            {
                _workOrderTemplates = value;
            }
        }

        /// <summary>
        /// Gets or sets the user templates.
        /// </summary>
        /// <value>The user templates.</value>
        public virtual ISet<UserTemplate> UserTemplates
        {
            get
            {
                return _userTemplates;
            }
            protected set
            {
                _userTemplates = value;
            }
        }

        /// <summary>
        /// Gets or sets the business unit templates.
        /// </summary>
        /// <value>The business unit templates.</value>
        public virtual ISet<BusinessUnitTemplate> BusinessUnitTemplates
        {
            get {
                return _businessUnitTemplates;
            }
            protected set {
                _businessUnitTemplates = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Role"/> is deleted.
        /// </summary>
        /// <value><c>true</c> if deleted; otherwise, <c>false</c>.</value>
        public bool Deleted { get; set; }

        /// <summary>
        /// Gets the permissions that are a part of this Role.
        /// </summary>
        public virtual ISet<Permission> Permissions
        {
            get
            {
                return _permissions;
            }
            protected set
            {
                _permissions = value;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds a permission to the list of permissions for this Role.
        /// </summary>
        /// <param name="item">Permission being added.</param>
        public virtual void AddPermission(Permission item)
        {
            // Null and already present permissions are ignored.
            if (item == null || _permissions.Contains(item))
            {
                return;
            }

            // Only one permission per Resource is kept. A later permission for the same resource
            // is dropped, even if its flags differ.
            foreach (Permission p in _permissions)
            {
                if (p.Resource == item.Resource)
                {
                    return;
                }
            }

            _permissions.Add(item);

            // A Get permission on a template resource also grants the template itself. The match
            // is case-sensitive, and AddTemplateToRole then checks the path.
            if (item.Get && item.Resource.Contains("template"))
            {
                AddTemplateToRole(item);
            }
        }

        /// <summary>
        /// Clears the current list of permission and adds any permission from the "parameter" supplied.
        /// </summary>
        /// <param name="items">Collection of Permissions being added.</param>
        public virtual void SetPermissions(System.Collections.IEnumerable items)
        {
            // Clearing the permissions leaves the template sets as they are, so templates added
            // through earlier permissions remain.
            ClearPermissions();

            foreach (Permission item in items)
            {
                AddPermission(item);
            }
        }

        /// <summary>
        /// Adds the business unit.
        /// </summary>
        /// <param name="item">The item.</param>
        public virtual void AddBusinessUnit(BusinessUnit item)
        {
            if (!_businessUnits.Contains(item))
            {
                _businessUnits.Add(item);
            }
        }

        /// <summary>
        /// Sets the business units.
        /// </summary>
        /// <param name="items">The items.</param>
        public virtual void SetBusinessUnits(IEnumerable items)
        {
            ClearBusinessUnits();

            // Every item has to be a BusinessUnit; any other type throws an InvalidCastException
            // in the loop.
            foreach (BusinessUnit item in items)
            {
                AddBusinessUnit(item);
            }
        }

        /// <summary>
        /// Adds a incident template that this role has access to.
        /// </summary>
        /// <param name="item">The incident template.</param>
        public virtual void AddIncidentTemplate(IncidentTemplate item)
        {
            // Null items are skipped, which also covers a template lookup that found nothing.
            if (item != null && !_incidentTemplates.Contains(item))
            {
                _incidentTemplates.Add(item);
            }
        }

        /// <summary>
        /// Sets the list of incident templates that this role has access to.
        /// </summary>
        /// <param name="items">Collection of templates to be associated to this role.</param>
        public virtual void SetIncidentTemplates(IEnumerable items)
        {
            ClearIncidentTemplates();

            foreach (IncidentTemplate item in items)
            {
                AddIncidentTemplate(item);
            }
        }

        /// <summary>
        /// Adds the work order template.
        /// </summary>
        /// <param name="item">work order template that this role has access to.</param>
        public virtual void AddWorkOrderTemplate(WorkOrderTemplate item)
        {
            if (item != null && !_workOrderTemplates.Contains(item))
            {
                _workOrderTemplates.Add(item);
            }
        }

        /// <summary>
        /// Sets the list of work order templates that this role has access to.
        /// </summary>
        /// <param name="items">Collection of templates to be associated to this role.</param>
        public virtual void SetWorkOrderTemplates(IEnumerable items)
        {
            ClearWorkOrderTemplates();

            foreach (WorkOrderTemplate item in items)
            {
                AddWorkOrderTemplate(item);
            }
        }

        /// <summary>
        /// Adds a user template that this role has access to.
        /// </summary>
        /// <param name="item">The user template.</param>
        public virtual void AddUserTemplate(UserTemplate item)
        {
            if (item != null && !_userTemplates.Contains(item))
            {
                _userTemplates.Add(item);
            }
        }

        /// <summary>
        /// Sets the list of user templates that this role has access to.
        /// </summary>
        /// <param name="items">Collection of templates to be associated to this role.</param>
        public virtual void SetUserTemplates(IEnumerable items)
        {
            ClearUserTemplates();

            foreach (UserTemplate item in items)
            {
                AddUserTemplate(item);
            }
        }

        /// <summary>
        /// Adds a business unit template that this role has access to.
        /// </summary>
        /// <param name="item">The business unit template.</param>
        public virtual void AddBusinessUnitTemplate(BusinessUnitTemplate item)
        {
            if (item != null && !_businessUnitTemplates.Contains(item))
            {
                _businessUnitTemplates.Add(item);
            }
        }

        /// <summary>
        /// Sets the list of business unit templates that this role has access to.
        /// </summary>
        /// <param name="items">Collection of templates to be associated to this role.</param>
        public virtual void SetBusinessUnitTemplates(IEnumerable items)
        {
            ClearBusinessUnitTemplates();

            foreach (BusinessUnitTemplate item in items)
            {
                AddBusinessUnitTemplate(item);
            }
        }

        /// <summary>
        /// Sets the initial state of the Role object.
        /// </summary>
        public void Initialize()
        {
            InitializeEntityConstraints();
        }

        /// <summary>
        /// Used to clarify and ensure that unique or sub child elements are of the same reference.
        /// This is necessary to prevent unnecessary duplicate deletion operations, default value issues and superfluous state changes.
        /// </summary>
        public void ProcessUniqueElements()
        {
        }

        /// <summary>
        /// Clears all the templates associated with this role.
        /// </summary>
        public void ClearTemplates()
        {
            ClearUserTemplates();
            ClearIncidentTemplates();
            ClearBusinessUnitTemplates();
            ClearWorkOrderTemplates();
        }
        #endregion

        /// <summary>
        /// Adds the template to the role depending on which type it is. (user/account/team/incident/workorder).
        /// </summary>
        /// <param name="item"></param>
        private void AddTemplateToRole(Permission item)
        {
            // Only paths of the form /kind/template/number are matched. Anything else adds no
            // template.
            var pattern = new Regex("^/(user|incident|account|team|workorder)/template/([0-9]+$)");

            var match = pattern.Match(item.Resource);
            if (match.Success)
            {
                var templateType = match.Groups[1].Value;
                // A digit run too long for a long makes Convert.ToInt64 throw an
                // OverflowException.
                var templateId = Convert.ToInt64(match.Groups[2].Value);
                
                if (templateType == "user")
                {
                    var userRepos = IoC.Container.Resolve<UserTemplateRepository>();
                    AddUserTemplate(userRepos.GetByID(templateId));
                }
                else if (templateType == "incident")
                {
                    var incidentRepos = IoC.Container.Resolve<IncidentTemplateRepository>();
                    AddIncidentTemplate(incidentRepos.GetByID(templateId));
                }
                else if (templateType == "account")
                {
                    var unitRepos = IoC.Container.Resolve<BusinessUnitTemplateRepository>();
                    AddBusinessUnitTemplate(unitRepos.GetByID(templateId));
                }
                else if (templateType == "team")
                {
                    var unitRepos = IoC.Container.Resolve<BusinessUnitTemplateRepository>();
                    AddBusinessUnitTemplate(unitRepos.GetByID(templateId));
                }
                else if (templateType == "workorder")
                {
                    var workOrderRepos = IoC.Container.Resolve<WorkOrderTemplateRepository>();
                    AddWorkOrderTemplate(workOrderRepos.GetByID(templateId));
                }
            }
        }

        private void ClearPermissions()
        {
            _permissions.Clear();
        }

        private void InitializeEntityConstraints()
        {
            // These checks run through EntityConstraints. They cover name validity, a description
            // of no more than 32000 characters, and a ban on saving a role already marked deleted.
            EntityConstraints.Add(
                new PropertyNameMustBeValid(delegate { return Name; }));

            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    delegate { return Description; },
                    new MaxStringLengthSpecification(32000),
                    new ConstraintViolation(RoleValidationLabels.DescriptionMustNotExceed, 32000)));

            EntityConstraints.Add(
                new EntityConstraint(
                    delegate
                    {
                        if (Deleted)
                        {
                            return new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
                        } 

                        return ConstraintViolation.NotViolated; 
                    }));
        }

        private void ClearUserTemplates()
        {
            _userTemplates.Clear();
        }

        private void ClearWorkOrderTemplates()
        {
            _workOrderTemplates.Clear();
        }

        private void ClearBusinessUnitTemplates()
        {
            _businessUnitTemplates.Clear();
        }

        private void ClearIncidentTemplates()
        {
            _incidentTemplates.Clear();
        }

        private void ClearBusinessUnits()
        {
            _businessUnits.Clear();
        }
    }
}
