/*
 * Describes one working-hours window of a service level: start and end times, a day-of-week byte,
 * an active flag and the owning ServiceLevel. Initialize registers a time-range check in the base
 * entity's EntityConstraints. A new instance therefore carries that check only after Initialize
 * has run, and each further call adds another copy.
 */
#region Usings

using System;

using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

#endregion Usings

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
   [Component()]
   public class WorkingHour : EntityBase, IInitializable
   {
      #region Properties

      /// <summary>
      /// The constraint below reads only the hour and minute of StartTime and EndTime; the date
      /// part plays no role in it.
      /// </summary>
      public DateTime StartTime
      {
         get { return( _startTime ); }
         set { _startTime = value; }
      }

      public DateTime EndTime
      {
         get { return( _endTime ); }
         set { _endTime = value; }
      }

      public byte DayOfTheWeek
      {
         get { return( _dayOfTheWeek ); }
         set { _dayOfTheWeek = value; }
      }

      public bool Active
      {
         get { return ( _active ); }
         set { _active = value; }
      }

      public ServiceLevel ServiceLevel
      {
         get { return( _serviceLevel ); }
         set { _serviceLevel = value; }
      }

      #region IInitializable Members

      public void Initialize( )
      {
         InitializeEntityConstraints( );
      }

      #endregion IInitializable Members

      #endregion Properties

      #region Constructors

      public WorkingHour() { }

      #endregion Constructors

      #region Methods

      private void InitializeEntityConstraints()
      {
         base.EntityConstraints.Add(StartEndTimeCheck);
      }

      #endregion Methods

      #region Fields

      private DateTime _startTime;
      private DateTime _endTime;
      private byte _dayOfTheWeek;
      /// <summary>
      /// New working hours start out active.
      /// </summary>
      private bool _active = true;
      private ServiceLevel _serviceLevel;

      #endregion Fields

      #region Constraints

      /// <summary>
      /// Returns a fresh EntityConstraint on every read. Its delegate reads StartTime and EndTime
      /// when the check runs, not when it is registered. It returns NotViolated when the
      /// hour-or-minute condition holds for both times, and otherwise a violation carrying the
      /// OperationTimeOutOfRange label.
      /// </summary>
      private IEntityConstraint StartEndTimeCheck
      {
         get
         {
            return new EntityConstraint
               (new EntityConstraint.ConstraintCheckingDelegate
                   (delegate
                       {
                          if (((StartTime.Hour >= 0 && StartTime.Hour <= 23) ||
                               (StartTime.Minute >= 0 && StartTime.Minute <= 59)) &&
                              ((EndTime.Hour >= 0 && EndTime.Hour <= 23) ||
                               (EndTime.Minute >= 0 && EndTime.Minute <= 59)))
                             return ConstraintViolation.NotViolated;
                          return new ConstraintViolation(ServiceLevelValidationLabels.OperationTimeOutOfRange);
                       })
                );
         }
      }

      #endregion
   }
}
