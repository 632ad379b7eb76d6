/*
 * Escalates priority on every incident that the incident repository lists as escalatable, and
 * reports whether any of them changed. Propagate only forwards to EscalateIncidents, which
 * resolves IncidentRepository and IncidentPriorityEscalation from the IoC container on each call
 * rather than keeping them in fields.
 */
#region Usings


using Renridor.ServiceDesk.HelpDesk.Propagation;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

#endregion Usings

namespace Renridor.ServiceDesk.HelpDesk.Propagation
{
   [Component( Name = "HelpDesk.PropagationService")]
   public class PropagationService
   {
      #region Methods

      public bool Propagate( )
      {
         return( EscalateIncidents( ) );
      }

      private bool EscalateIncidents( )
      {
         IncidentRepository incidentRepository = IoC.Container.Resolve( typeof( IncidentRepository ) ) as IncidentRepository;
         IncidentPriorityEscalation incidentPriorityEscalation = IoC.Container.Resolve<IncidentPriorityEscalation>();
         IQueryResult result = incidentRepository.FindAllEscalatableIncidents( );
         bool modified = false;
         // Escalate runs for every incident even after one returns true. modified only records
         // that at least one did, and it stays false for an empty result.
         foreach( Incident incident in result )
         {
            if( incidentPriorityEscalation.Escalate( incident ) )
            {
               modified = true;
            }
         }
         return( modified );
      }

      #endregion Methods
   }
}
