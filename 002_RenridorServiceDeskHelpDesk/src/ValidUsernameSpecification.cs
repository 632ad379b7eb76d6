/*
 * Accepts a username that is null or at most 100 characters long. A 101-character string fails.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
  public class ValidUsernameSpecification : Specification<String>
  {
    public override bool IsSatisfiedBy(String value)
    {
      return value == null || value.Length <= 100;
    }
  }
}
