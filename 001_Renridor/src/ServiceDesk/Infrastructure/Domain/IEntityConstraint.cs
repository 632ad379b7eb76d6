namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// The constraint describes itself twice: a violation object for code and a text for people.
    /// </summary>
    public interface IEntityConstraint
    {
        // Let the constraint communicate what it breaks
        // it is up to enforcer to figure out what to do with this info
        ConstraintViolation GetViolation();

        // Returns a human-readable (and hopefully informative) description 
        // of the constraint.
        string HumanReadableDescription { get; }
    }
}
