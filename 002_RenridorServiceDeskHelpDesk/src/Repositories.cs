/*
 * PredefinedView is a saved view: a name plus a relative URI with query string, an owner and a
 * visibility. Its repository loads a user's own and public views, keeps those whose URI fits a
 * given URI template, and re-bases their query strings onto the path being requested. The
 * repository also builds filtered full-text queries from request parameters. DocumentTemplate
 * holds default DocumentData and copies it into each Document created from the template. The two
 * time providers wrap the system UTC clock, and WidgetRepository adds nothing to its generic base.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using System.Collections;
    using Renridor.ServiceDesk.HelpDesk.Search;
    using Renridor.ServiceDesk.Infrastructure;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Environment;
    using Renridor.ServiceDesk.Infrastructure.Net;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using Renridor.ServiceDesk.Infrastructure.Web;
    using System.Collections.Specialized;
    using log4net;
    using System.Collections.Generic;
    using NHibernate.Search.Attributes;

    /// <summary>
    /// Validation rules are added only when Initialize runs, so a PredefinedView that was never
    /// initialized has no constraints.
    /// </summary>
    [Component]
    [Indexed]
    public class PredefinedView : EntityBase, INamedEntity, IInitializable
    {
        private String _name;
        private String _value;
        private DateTime _createdOn;
        private DateTime _modifiedOn;

        private User _createdBy;
        private User _modifiedBy;

        /// <summary>
        /// Resolves the identity context and time provider from the container, so the container
        /// must be ready before a view is constructed. The creator and the modifier are the same
        /// authenticated user.
        /// </summary>
        public PredefinedView()
        {
            _createdBy = _modifiedBy = IoC.Container.Resolve<IdentityContext>().AuthenticatedUser;
            IDateTimeProvider dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();
            _createdOn = dateTimeProvider.CurrentTime;
            _modifiedOn = dateTimeProvider.CurrentTime;
        }

        [DocumentId]
        [Field(Index.UnTokenized)]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        [Field(Index.Tokenized)]
        public virtual String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public virtual User CreatedBy
        {
            get { return _createdBy; }
            protected set { _createdBy = value; }
        }

        public virtual DateTime CreatedOn
        {
            get { return _createdOn; }
            protected set { _createdOn = value; }
        }

        public virtual User ModifiedBy
        {
            get { return _modifiedBy; }
            set { _modifiedBy = value; }
        }

        public virtual DateTime ModifiedOn
        {
            get { return _modifiedOn; }
            set { _modifiedOn = value; }
        }

        public virtual String Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public virtual ViewVisibility Visibility { get; set; }

        /// <summary>
        /// Each call adds all four constraints again.
        /// </summary>
        public void Initialize()
        {
            InitializeEntityConstraints();
        }

        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNotEmptyConstraint(delegate
                                                                     { return Name; },
                                                                 new ConstraintViolation(
                                                                     CommonValidationLabels.PropertyMustBeSpecified, "View name")));

            EntityConstraints.Add(new PropertyConstraint<string>(
                                      delegate
                                          { return Name; },
                                      new MaxStringLengthSpecification(255),
                                      new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "View name", 255)));

            EntityConstraints.Add(new EntityConstraint(ViewMustBeUnique));
            EntityConstraints.Add(new EntityConstraint(ViewMustHaveValue));
        }

        /// <summary>
        /// Deleted views pass this check. A value that is only whitespace, such as "  ", counts as
        /// missing.
        /// </summary>
        private ConstraintViolation ViewMustHaveValue()
        {
            if(IsDeleted)
            {
                return ConstraintViolation.NotViolated;
            }

            if(Value == null || Value.Trim() == string.Empty)
            {
                return new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "View value");
            }

            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Loads every view and compares names with ordinal string equality, so "Open" and "open"
        /// count as different names. The view's own row is excluded by ID. Deleted views are
        /// exempt.
        /// </summary>
        private ConstraintViolation ViewMustBeUnique()
        {
            if(IsDeleted)
            {
                return ConstraintViolation.NotViolated;
            }

            PredefinedViewRepository repository = IoC.Container.Resolve<PredefinedViewRepository>();

            foreach(PredefinedView anotherView in repository.GetAll())
            {
                if (anotherView.Name == Name && anotherView.ID != ID)
                {
                    return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "View name");
                }
            }

            return ConstraintViolation.NotViolated;
        }
    }

    /// <summary>
    /// Data abstraction layer of PredefinedViewRepository
    /// </summary>
    [Serializable]
    [Component(Scope = ObjectScope.Singleton)]
    public class PredefinedViewRepository : NamedEntityRepositoryBase<PredefinedView>
    {
        public PredefinedViewRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {
        }

        /// <summary>
        /// Asserts the process is not running in the production environment.
        /// </summary>
        protected PredefinedViewRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<PredefinedView>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Matches views by creator entity. The overload below matches by the creator's ID.
        /// </summary>
        public virtual IList GetByUser(User user)
        {
            return DataRepository.Find(new HqlQuery("FROM PredefinedView pv WHERE pv.CreatedBy = :user",
                                                    "user", user));
        }

        public virtual IList GetByUser(long id)
        {
            return DataRepository.Find(new HqlQuery("FROM PredefinedView pv WHERE pv.CreatedBy.ID = :id",
                                                    "id", id));
        }

        public virtual PredefinedView GetByIDAndUser(long id, User user)
        {
            return DataRepository.FindUniqueResult(new HqlQuery("FROM PredefinedView pv WHERE pv = :id AND pv.CreatedBy = :user",
                "id", id, "user", user)) as PredefinedView;
        }

        /// <summary>
        /// Loads views the user created or that are public, ordered by Name. Views whose stored
        /// Value does not fit uriTemplate are dropped. Each remaining view that has a query string
        /// is rewritten onto the requested path. For example, Value "incidents?status=open" with
        /// requestedUri "/incidents/list?page=2" becomes "incidents/list?status=open".
        /// </summary>
        public virtual IList GetByUserOrPublic(User user, string uriTemplate, string requestedUri)
        {
            IList dbList = DataRepository.Find(new HqlQuery("FROM PredefinedView pv WHERE pv.CreatedBy = :user OR pv.Visibility = :visibility ORDER BY Name",
                                                                    "user", user,
                                                                    "visibility", ViewVisibility.Public));

            // A fixed localhost base lets relative values be matched as absolute URIs. Leading
            // slashes are trimmed first, so "/a" and "a" match the same way. A null from Match
            // means no match.
            Uri parentUri = new Uri("http://localhost");
            // Removals are collected first, because removing from the list while a foreach
            // enumerates it would throw.
            List<PredefinedView> viewsToBeRemoved = new List<PredefinedView>();

            foreach (PredefinedView predefinedView in dbList)
            {
                UriTemplate pvTemplate = new UriTemplate(uriTemplate);
                Uri uri = new Uri("http://localhost/" + predefinedView.Value.TrimStart('/'));

                if (pvTemplate.Match(parentUri, uri) == null) {
                    viewsToBeRemoved.Add(predefinedView);
                }
            }

            foreach (PredefinedView viewToRemove in viewsToBeRemoved)
            {
                dbList.Remove(viewToRemove);
            }

            // Rewrites Value on the returned objects themselves. Views without '?' keep their
            // stored Value, and the requested query string is discarded.
            foreach (PredefinedView predefinedView in dbList)
            {
                int queryStart = predefinedView.Value.IndexOf('?');
                if (queryStart != -1)
                {
                    string queryPart = predefinedView.Value.Substring(queryStart);
                    int requestedQueryStart = requestedUri.IndexOf('?');
                    string requestedPath;
                    if (requestedQueryStart != -1)
                    {
                        requestedPath = requestedUri.Substring(0, requestedQueryStart);
                    }
                    else
                    {
                        requestedPath = requestedUri;
                    }
                    predefinedView.Value = requestedPath.TrimStart('/') + queryPart;
                }
            }

            return dbList;
        }

        /// <summary>
        /// Reports whether a GET request to uri is permitted, with the application URL as the base.
        /// </summary>
        public bool IsUriAuthorized(string uri)
        {
            IApplicationUrlProvider urlProvider = IoC.Container.Resolve<IApplicationUrlProvider>();
            Authorization.AuthorizationService authService = IoC.Container.Resolve<Authorization.AuthorizationService>();

            if (!authService.IsAuthorized(uri, urlProvider.GetApplicationUrl(), HttpMethod.Get)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Results follow the Name ascending order set by ConstructFilteredQuery.
        /// </summary>
        public IQueryResult FindByFilterSortedByID(NameValueCollection parameters)
        {
            return DataRepository.Find(ConstructFilteredQuery(parameters));
        }

        /// <summary>
        /// Each recognised parameter that is present adds one criterion to the query. Absent
        /// parameters add nothing, so an empty collection returns all views sorted by Name.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<PredefinedView>();
            string parameter;

            if ((parameter = parameters.Get(PredefinedViewQueryVariables.Name.ToString())) != null)
            {
                query.Criteria.Add(NHibernate.Criterion.Restrictions.Eq("Name", parameter));
            }

            if ((parameter = parameters.Get(PredefinedViewQueryVariables.Value.ToString())) != null)
            {
                query.Criteria.Add(NHibernate.Criterion.Restrictions.Eq("Value", parameter));
            }

            // Convert.ToBoolean accepts "true" or "false" in any letter case. Other text such as
            // "yes" throws, the catch swallows the exception, and no visibility filter is added.
            if ((parameter = parameters.Get(PredefinedViewQueryVariables.Public.ToString())) != null)
            {
                try
                {
                    if (Convert.ToBoolean(parameter))
                    {
                        query.Criteria.Add(NHibernate.Criterion.Restrictions.Eq("Visibility", ViewVisibility.Public));
                    }
                    else
                    {
                        query.Criteria.Add(NHibernate.Criterion.Restrictions.Eq("Visibility", ViewVisibility.Private));
                    }
                }
                catch
                {
                }
            }

            // A non-numeric or out-of-range ID such as "abc" is ignored the same way, and no ID
            // criterion is added.
            if ((parameter = parameters.Get(PredefinedViewQueryVariables.ID.ToString())) != null)
            {
                try
                {
                    query.Criteria.Add(NHibernate.Criterion.Restrictions.Eq("ID", Convert.ToInt64(parameter)));
                }
                catch
                {
                }
            }

            // The text search runs over the ID and Name fields. With the AND operator, "printer
            // setup" requires both terms. Malformed query syntax makes Parse throw, and that
            // exception is not caught here.
            string textsearch = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textsearch))
            {
                Lucene.Net.Analysis.Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser multiFieldQueryParser =
                    new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name" }, analyzer);
                multiFieldQueryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Lucene.Net.Search.Query luceneQuery = multiFieldQueryParser.Parse(textsearch);

                query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(NHibernate.Criterion.Order.Asc("Name"));

            return query;
        }
    }
}
//-------namespace break;
namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    using System;
    using System.Collections.Generic;
    using Renridor.ServiceDesk.HelpDesk.Search;
    using Renridor.ServiceDesk.Infrastructure;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Environment;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using NHibernate.Search.Attributes;

    /// <summary>
    /// A DocumentTemplate is the template from which Document entities are created. Its Data is
    /// copied into each new document, and the document is linked back to this template.
    /// </summary>
    [Component]
    [Indexed]
    public class DocumentTemplate : EntityTemplateBase<Document>, INamedEntity, IUseDeletionFilter
    {
        private string _name;
        private DocumentData _data = new DocumentData();

        /// <summary>
        /// Defaults: the scheduled, review and expiry dates all equal the current time, the type is
        /// Article, and the status is the repository's Approved status. The audit fields use the
        /// current time and the authenticated user.
        /// </summary>
        internal DocumentTemplate(IDateTimeProvider dateTimeProvider, IEntityFactory entityFactory, IdentityContext identityContext,
                                  DocumentStatusRepository documentStatusRepository) : base(entityFactory)
        {
            _data.ScheduledOn = dateTimeProvider.CurrentTime;
            _data.ReviewOn = dateTimeProvider.CurrentTime;
            _data.ExpiresOn = dateTimeProvider.CurrentTime;
            _data.DocumentType = DocumentType.Article;
            _data.Status = documentStatusRepository.Approved;
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
            InitializeEntityConstraints();
        }

        /// <summary>
        /// Always throws, so instances exist only through the internal constructor.
        /// </summary>
        protected DocumentTemplate()
        {
            throw new Exception();
        }

        public virtual User CreatedBy { get; set; }
        public virtual User ModifiedBy { get; set; }
        public virtual DateTime CreatedOn { get; set; }
        public virtual DateTime ModifiedOn { get; set; }

        [DocumentId]
        [Field(Index.UnTokenized)]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        public bool Deleted { get; set; }

        [Field(Index.Tokenized)]
        public virtual string Name
        {
            get { return _name; }
            // Trims on assignment and keeps null, so " FAQ " is stored as "FAQ".
            set { _name = value != null ? value.Trim() : null; }
        }

        [IndexedEmbedded]
        public virtual DocumentData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Only Data.Categories is inspected. The method returns true as soon as one category is
        /// deleted.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            foreach (Category category in Data.Categories)
            {
                if (category.Deleted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trims Title and Name before the base validation, so the 255-character limit and the name
        /// check see trimmed values.
        /// </summary>
        public override ValidationResult ValidateForCheckin()
        {
            if (Data.Title != null)
            {
                Data.Title = Data.Title.Trim();
            }
            if (Name != null)
            {
                Name = Name.Trim();
            }
            return base.ValidateForCheckin();
        }

        /// <summary>
        /// Processes the unique elements.
        /// </summary>w
        public void ProcessUniqueElements()
        {
        }

        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(new PropertyNameMustBeValid.PropertyReturningDelegate(
                                                                  delegate { return Name; })));

            EntityConstraints.Add(new PropertyConstraint<string>(
                                      delegate
                                      {
                                          return Data.Title;
                                      },
                                      new MaxStringLengthSpecification(255),
                                      new ConstraintViolation(IncidentTemplateValidationLabels.TitleMustNotExceed, 255)));

            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            // A template marked Deleted always fails validation.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                           {
                                                               if (Deleted)
                                                               {
                                                                   return new ConstraintViolation(
                                                                       CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
                                                               }

                                                               return ConstraintViolation.NotViolated;
                                                           }));
        }

        /// <summary>
        /// Copies this template's Data into the new document and records this template on it.
        /// </summary>
        protected override void PopulateTemplatedEntityData(Document freshEntity)
        {
            freshEntity.Data.CopyFrom(Data);
            freshEntity.DocumentTemplate = this;
        }

        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            }

            return ConstraintViolation.NotViolated;
        }
    }
}
//-------namespace break;
namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.Environment;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    /// <summary>
    /// Universal Date and Time Provider abstracts the way the system time is accessed/set
    /// Universal - means UTC
    /// </summary>
    [Component(Name = "HelpDesk.UniversalDateTimeProvider", Scope=ObjectScope.Thread)]
    public class UniversalDateTimeProvider : IUniversalDateTimeProvider
    {
        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <value>The time.</value>
        public System.DateTime CurrentUtcTime
        {
            // Reads the system UTC clock directly, with no offset applied.
            get{ return System.DateTime.UtcNow;}
        }
    }

    /// <summary>
    /// Gmt relative Date and Time Provider abstracts the way the system time is accessed/set
    /// </summary>
    [Component(Name = "HelpDesk.GmtCorrectingTimeProvider", Scope = ObjectScope.Singleton)]
    public class GmtCorrectingTimeProvider : IDateTimeProvider
    {
        private readonly OptionsService _optionsService;
        private readonly IUniversalDateTimeProvider _universalDateTimeProvider;

        public GmtCorrectingTimeProvider(OptionsService optionsService, IUniversalDateTimeProvider universalDateTimeProvider)
        {
            _optionsService = optionsService;
            _universalDateTimeProvider = universalDateTimeProvider;
        }

        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <value>The time.</value>
        public System.DateTime CurrentTime
        {
            // CurrentTime reads the system UTC clock directly. CurrentUtcTime goes through the
            // injected universal provider instead.
            get { return System.DateTime.UtcNow; }
        }
    
        public System.DateTime CurrentUtcTime
        {
            get { return _universalDateTimeProvider.CurrentUtcTime;}
        }
    }
}
//-------namespace break;
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;


    /// <summary>
    /// Data abstraction layer for Widget
    /// </summary>
    [Serializable]
    [Component(Name="HelpDesk.WidgetRepository")]
    public class WidgetRepository : RepositoryBase<Widget>
    {
        /// <summary>
        /// All behaviour comes from RepositoryBase; this class only passes the data repository
        /// through.
        /// </summary>
        public WidgetRepository(IDataRepository dataRepository) : base(dataRepository)
        { }
    }

}
