using System.Collections.Generic;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// What a broken constraint reports: a label whose text is formatted with the arguments.
    /// NotViolated is the one instance that stands for no violation.
    /// </summary>
    public class ConstraintViolation
    {
        public static readonly ConstraintViolation NotViolated = new ConstraintViolation(null);

        private readonly ILabel _label;
        private readonly object[] _formatArgs;

        public ConstraintViolation(ILabel label, params object[] formatArgs)
        {
            _label = label;
            _formatArgs = formatArgs;
        }

        /// <summary>
        /// The label's text in the current language with the arguments put in.
        /// </summary>
        public override string ToString()
        {
            if (_label == null)
                return string.Empty;
            return string.Format(_label.ToString(), _formatArgs);
        }
    }

    public class ValidationResult
    {
        private readonly IList<ConstraintViolation> _errors = new List<ConstraintViolation>();

        public IList<ConstraintViolation> Errors
        {
            get { return _errors; }
        }

        public bool IsValid
        {
            get { return _errors.Count == 0; }
        }

        /// <summary>
        /// The messages of all violations, one sentence after another.
        /// </summary>
        public string FormMessageFromErrors()
        {
            List<string> messages = new List<string>();
            foreach (ConstraintViolation violation in _errors)
                messages.Add(violation.ToString());
            return string.Join(" ", messages.ToArray());
        }
    }
}
