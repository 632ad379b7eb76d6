/*
 * Defines a named closure classification record that is indexed for full-text search, with ID
 * stored as an untokenized field and Name as a tokenized one. Initialize must run before
 * validation, because it is what registers the record's three constraints: a name check, a
 * uniqueness check, and a rule that rejects saving a record flagged Deleted. The uniqueness check
 * resolves the repository from the IoC container at validation time and scans every stored row.
 */
using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{

  /// <summary></summary>
  [Component]
  [Indexed]
  public class ClosureClassification : EntityBase, INamedEntity, IUseDeletionFilter, IInitializable
  {
    private string _name;

    [DocumentId]
    [Field(NHibernate.Search.Attributes.Index.UnTokenized)]
    public override long ID
    {
      get { return base.ID; }
      protected set { base.ID = value; }
    }

    [Field(NHibernate.Search.Attributes.Index.Tokenized)]
    public virtual string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public virtual bool CanBeDeleted
    {
      // Hard-coded to false, whatever the record's state.
      get { return false; }
    }

    public bool Deleted { get; set; }

    public void ProcessUniqueElements()
    {
    }

    /// <summary></summary>
    public void Initialize()
    {
      // Constraints are added on each call, so calling Initialize twice registers each rule twice.
      InitializeEntityConstraints();
    }

    private void InitializeEntityConstraints()
    {
      EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));
      EntityConstraints.Add(new EntityConstraint(this.CCMustBeUnique));
      EntityConstraints.Add(new EntityConstraint(() => this.Deleted == true ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity) : ConstraintViolation.NotViolated));
    }

    private ConstraintViolation CCMustBeUnique()
    {
      // Uses the base IsDeleted flag, which is separate from the Deleted property tested by the
      // third constraint.
      if (IsDeleted)
      {
        return ConstraintViolation.NotViolated;
      }

      //get all existing CC
      ClosureClassificationRepository ccRepository = IoC.Container.Resolve<ClosureClassificationRepository>();
      System.Collections.IList ccs = ccRepository.GetAll();

      //check for collisions (by name)
      foreach (ClosureClassification cc in ccs)
      {
        // A row with the same ID is this record itself, so re-saving an unchanged name passes. The
        // comparison is exact and case-sensitive, so "Hardware" and "hardware" do not collide.
        if (cc.Name == Name && cc.ID != ID)
        {
          return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Closure classification name");
        }
      }

      //no collisions found
      return ConstraintViolation.NotViolated;
    }

  }
}
