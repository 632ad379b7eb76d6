/*
 * Defines a reusable template for contact users and turns it into new ContactUser entities.
 * ConstructEntity asks the injected entity factory for a blank ContactUser.
 * PopulateTemplatedEntityData then copies the template's user name and data onto it and gives it a
 * new password. InitializeEntityConstraints registers the validation rules: a valid name, maximum
 * lengths for the user name and each text field in Data, a guard that keeps at least one live
 * contact template, and a rule that rejects deleted templates. The base class's own rules are
 * added after these.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Component, Indexed]
    public class ContactTemplate : UserTemplateBase, IEntityTemplate<ContactUser>
    {
        /// <summary>
        /// The three services go to the base class; ConstructEntity later uses the entity factory
        /// as _entityFactory.
        /// </summary>
        internal ContactTemplate(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
            : base(dateTimeProvider, identityContext, entityFactory)
        { }
		
        protected ContactTemplate()
        { }

        public virtual ContactUser ConstructEntity()
        {
            ContactUser entity = _entityFactory.CreateEntity<ContactUser>();
            PopulateTemplatedEntityData(entity);
            return entity;
        }

        /// <summary>
        /// The explicit non-generic implementation forwards to the typed method, so callers holding
        /// only IEntityTemplate get the same populated ContactUser, typed as IEntity.
        /// </summary>
        IEntity IEntityTemplate.ConstructEntity()
        {
            return ConstructEntity();
        }

        protected override void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return Name; }));
            // Each entry pairs a getter for a string property with its display label and maximum
            // length. The getters read the template's values when a constraint is checked, not
            // when this array is built.
            var fields =
                new[]
                {
                    new Field(delegate { return UserName; }, "User name", 100u),
                    new Field(delegate { return Data.Email; }, "Email", 255u),
                    new Field(delegate { return Data.FirstName; }, "First name", 255u),
                    new Field(delegate { return Data.LastName; }, "Last name", 255u),
                    new Field(delegate { return Data.Title; }, "Title", 255u),
                    new Field(delegate { return Data.Office; }, "Office", 255u),
                    new Field(delegate { return Data.WebPage; }, "WebPage", 500u),
                    new Field(delegate { return Data.Street; }, "Street", 500u),
                    new Field(delegate { return Data.PoBox; }, "PoBox", 255u),
                    new Field(delegate { return Data.City; }, "City", 255u),
                    new Field(delegate { return Data.StateProvince; }, "State/Province", 255u),
                    new Field(delegate { return Data.ZipPostalCode; }, "Zip/PostalCode", 100u),
                    new Field(delegate { return Data.TelephoneNumber; }, "Business telephone number", 100u),
                    new Field(delegate { return Data.TelephoneHome; }, "Home telephone number", 100u),
                    new Field(delegate { return Data.TelephoneMobile; }, "Mobile telephone number", 100u),
                    new Field(delegate { return Data.TelephonePage; }, "Pager number", 100u),
                    new Field(delegate { return Data.TelephoneFax; }, "Fax Number", 100u)
                };
            foreach (Field field in fields)
            {
                // One max-length rule per field, and the violation carries the label and limit;
                // for example, a 120-character user name is checked against 100 and reports "User
                // name" with 100.
                EntityConstraints.Add(new PropertyConstraint<string>(field.Delegate, new MaxStringLengthSpecification(field.MaxLength),
                                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, field.FieldName, field.MaxLength)));
            }

            EntityConstraints.Add(new EntityConstraint(MustNotDeleteLastUserTemplate));
            // Whenever Deleted is set, this rule reports CannotSaveOrDeleteDeletedEntity.
            EntityConstraints.Add(new EntityConstraint(delegate
                        {
                        	if (Deleted == false)
                                return ConstraintViolation.NotViolated;
                        		
                            return new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
                        }));
            
            // The base rules are appended after those added above.
            base.InitializeEntityConstraints();
        }

        protected void PopulateTemplatedEntityData(ContactUser freshEntity)
        {
            freshEntity.Username = UserName;
            // Each entity gets a newly built Password; nothing about the password comes from the
            // template.
            freshEntity.Password = new Password(9);

            // All other profile data comes from the template's Data through CopyFrom, written into
            // the Data of the entity the factory created.
            freshEntity.Data.CopyFrom(Data);
        }

        /// <summary>
        /// Templates that are not deleted skip the repository lookup. Example: with live template 1
        /// and template 2 marked deleted, checking 2 passes because 1 is another live template; if
        /// 1 were also deleted or missing, the rule reports CannotDeleteLastUserTemplate.
        /// </summary>
        private ConstraintViolation MustNotDeleteLastUserTemplate()
        {
            if (Deleted == false)
            {
                return ConstraintViolation.NotViolated;
            }

            // The repository is resolved from the IoC container each time the check runs, because
            // the entity holds no reference to it.
            ContactTemplateRepository templateRepository = IoC.Container.Resolve<ContactTemplateRepository>();

            // Deletion is refused when no other live contact template would remain.
            if (!templateRepository.GetAll().Any(t => t.ID != ID && !t.Deleted))
            {
                return new ConstraintViolation(UserTemplateValidationLabels.CannotDeleteLastUserTemplate);
            }

            return ConstraintViolation.NotViolated;
        }
    }
}
