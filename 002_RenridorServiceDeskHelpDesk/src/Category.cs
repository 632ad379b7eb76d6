/*
 * Defines a category entity that can sit under a parent category, is full-text indexed on ID and
 * Name, and is soft-deleted through a Deleted flag. Initialize registers three validation rules:
 * the name must be valid, it must be unique among stored categories, and a category already marked
 * deleted cannot be saved. The uniqueness rule resolves the category repository from the container
 * and scans every category it returns.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using Renridor.ServiceDesk.HelpDesk.Search;
    using System.ComponentModel;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using NHibernate.Criterion;
    using NHibernate.Search;
    using NHibernate.Search.Attributes;

    [Indexed]
    [Component]
    public class Category : EntityBase, INamedEntity, IUseDeletionFilter, IInitializable
    {
        private string _name;
        private Category _parent;

        /// <summary>
        /// ID is indexed untokenized so a text search can match it as a single exact term, while
        /// Name below is tokenized into words.
        /// </summary>
        [DocumentId, Field(Index.UnTokenized)]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        public virtual Category Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        [Field(Index.Tokenized)]
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Returns false whatever the category's state.
        /// </summary>
        public virtual bool CanBeDeleted
        {
            get { return false; }
        }

        #region IUseDeletionFilter Members

        public bool Deleted { get; set; }

        #endregion

        public void ProcessUniqueElements()
        { }

        public void Initialize()
        {
            InitializeEntityConstraints();
        }

        /// <summary>
        /// These constraints exist only after Initialize has run, so a Category that is never
        /// initialized carries none of them.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return Name; }));
            EntityConstraints.Add(new EntityConstraint(CategoryMustBeUnique));
            EntityConstraints.Add(new EntityConstraint(delegate { return Deleted 
                ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)
                : ConstraintViolation.NotViolated; }));
        }

        private ConstraintViolation CategoryMustBeUnique()
        {
            // A category that the base entity reports as IsDeleted skips the scan and passes.
            if (IsDeleted)
                return ConstraintViolation.NotViolated;

            var repository = IoC.Container.Resolve<CategoryRepository>();
            // Compares names exactly, so the check is case-sensitive. The ID test excludes the
            // category itself, so re-saving a category under its own unchanged name passes.
            foreach (var category in repository.GetAll())
                if (category.Name == Name && category.ID != ID)
                    return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Category name");

            return ConstraintViolation.NotViolated;
        }
    }
}
