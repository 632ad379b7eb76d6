using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// This adds nothing to StandardAnalyzer, so tokenizing is exactly the base behavior.
    /// </summary>
    public class WhitespaceAndAtSymbolAnalyzer : StandardAnalyzer
    {
        public WhitespaceAndAtSymbolAnalyzer()
        { }
    }
}
