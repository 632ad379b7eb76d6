/*
 * Pairs a fixed status ID with a label. Name and ToString ask the label for its text on every
 * read, so the text is never cached.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    /// <summary>
    /// One of the fixed document statuses of DocumentStatusRepository.
    /// </summary>
    public class DocumentStatus : IIdentifiable, INamed
    {
        private readonly long _id;
        private readonly ILabel _label;

        public DocumentStatus(long id, ILabel label)
        {
            _id = id;
            _label = label;
        }

        public long ID
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _label.ToString(); }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
