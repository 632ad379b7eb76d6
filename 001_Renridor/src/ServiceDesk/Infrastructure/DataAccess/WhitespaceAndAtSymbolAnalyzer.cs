using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// This adds nothing to StandardAnalyzer, so tokenizing is exactly the base behavior: every
    /// field is analyzed by a StandardAnalyzer.
    /// </summary>
    public class WhitespaceAndAtSymbolAnalyzer : AnalyzerWrapper
    {
        private readonly Analyzer _standardAnalyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);

        public WhitespaceAndAtSymbolAnalyzer() : base(GLOBAL_REUSE_STRATEGY)
        { }

        protected override Analyzer GetWrappedAnalyzer(string fieldName)
        {
            return _standardAnalyzer;
        }
    }
}
