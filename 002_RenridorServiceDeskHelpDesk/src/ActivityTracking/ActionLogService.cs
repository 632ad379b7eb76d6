/*
 * Records HTTP request details as ActionLog entities and reads a user's latest logs back through
 * the action log repository. All three collaborators are resolved from the IoC container by field
 * initializers, so the container must be set up before this service is constructed.
 */
namespace Renridor.ServiceDesk.HelpDesk.ActivityTracking {
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;

    [Component]
    public class ActionLogService {

        private readonly ActionLogRepository _actionLogRepository = IoC.Container.Resolve<ActionLogRepository>();
        private readonly IEntityFactory _entityFactory = IoC.Container.Resolve<IEntityFactory>();
        private readonly IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();

        public IQueryResult GetLatestUserRequests(User user) {
            // Reads the logs through the repository, not the generic data repository that
            // AddActionLog writes to.
            return _actionLogRepository.GetLatestLogs(user);
        }

        public void AddActionLog(string ip, string httpMethod, int httpStatus, string url, string relativeUrl, string referrerUrl) {
            // The entity factory creates the instance, so any defaults it applies are set before
            // the fields below overwrite them.
            var actionLog = _entityFactory.CreateEntity<ActionLog>();
            actionLog.RelativeUrl = relativeUrl;
            actionLog.ReferrerUrl = referrerUrl;
            actionLog.IP = ip;
            actionLog.HttpMethod = httpMethod;
            actionLog.HttpStatus = httpStatus;
            // No request payload is passed in, so Data gets an empty string.
            actionLog.Data = string.Empty;
            actionLog.Url = url;
            dataRepository.Add(actionLog);
        }
    }
}
