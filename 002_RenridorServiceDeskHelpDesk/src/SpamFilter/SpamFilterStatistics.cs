/*
 * Holds the running ham and spam totals as one persisted entity marked ISingletonEntity. ID is
 * overridden onto its own _id field, so this class neither reads nor writes base.ID.
 */
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.SpamFilter
{
   [Component()]
   public class SpamFilterStatistics : EntityBase, ISingletonEntity
   {
      #region Properties

      public override long ID
      {
         get { return( _id ); }
         protected set { _id = value; }
      }

      /// <summary>
      /// TotalHam and TotalSpam are plain counters. Nothing here increments them; callers set the
      /// new totals.
      /// </summary>
      public long TotalHam
      {
         get { return( _ham ); }
         set { _ham = value; }
      }

      public long TotalSpam
      {
         get { return( _spam ); }
         set { _spam = value; }
      }

      #endregion Properties

      #region Constructors

      public SpamFilterStatistics() { }

      #endregion Constructors

      #region Fields

      private long _id;
      private long _ham;
      private long _spam;

      #endregion Fields
   }
}
