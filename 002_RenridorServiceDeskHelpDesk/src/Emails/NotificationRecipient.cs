/*
 * Defines a persisted entity that joins a NotificationRule, a UserToNotify and an
 * EmailNotification into one recipient row. The entity is registered in the container under the
 * name HelpDesk.NotificationRecipient, and a repository is provided for it.
 */
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    [Component(Name = "HelpDesk.NotificationRecipient")]
    public class NotificationRecipient : EntityBase
    {
        #region [Properties] 
                
        /// <summary> 
        /// Property NotificationRule ();  
        /// </summary>
        public NotificationRule NotificationRule { get; set; }

        /// <summary> 
        /// Property UserToNotify ();  
        /// </summary>
        public UserToNotify UserToNotify { get; set; }

        /// <summary> 
        /// Property EmailNotification ();  
        /// </summary>        
        public EmailNotification EmailNotification { get; set; }

        #endregion
    }
    
    /// <summary>
    /// Adds no queries of its own; it only hands the data repository to RepositoryBase, so any
    /// lookup comes from the base class.
    /// </summary>
    [Component]
    public class NotificationRecipientRepository : RepositoryBase<NotificationRecipient>
    {
        public NotificationRecipientRepository(IDataRepository dataRepository) : base(dataRepository){}
    }
}
