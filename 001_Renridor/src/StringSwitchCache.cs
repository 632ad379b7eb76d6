/*
 * A single static string-to-int dictionary, null until some code assigns it.
 */
using System.Collections.Generic;

internal class StringSwitchCache
{
    internal static Dictionary<string, int> Lookup;
}
