/*
 * Entry point for fluent test checks, where That chooses a specifier by the argument's static type
 * through overload resolution.
 */
using Rhino.Mocks;

namespace Renridor.ServiceDesk.Infrastructure.Testing
{
    public static class Specify
    {
        public static BoolSpecifier That(bool specifee)
        {
            return new BoolSpecifier(specifee);
        }

        public static IntSpecifier That(int specifee)
        {
            return new IntSpecifier(specifee);
        }

        public static StringSpecifier That(string specifee)
        {
            return new StringSpecifier(specifee);
        }

        /// <summary>
        /// Takes whatever the typed overloads don't match: a long or double is boxed to object,
        /// while a null literal goes to the string overload.
        /// </summary>
        public static ObjectSpecifier That(object specifee)
        {
            return new ObjectSpecifier(specifee);
        }
    }
}
