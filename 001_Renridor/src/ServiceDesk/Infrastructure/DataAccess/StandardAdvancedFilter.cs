/*
 * Wraps a Lucene token stream so that each token StandardTokenizer typed as an e-mail passes
 * through unchanged. It is then followed by one extra token at the same position, holding the
 * e-mail text prefixed with "eXxxx-" and typed SYNONYM. Between IncrementToken calls the pending
 * extra token is kept in stack, index and current. Reset clears them so a reused filter starts
 * with nothing pending.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Index;
using Lucene.Net.Util;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// Adds a synonym token at the same position for each e-mail token.
    /// </summary>
    public sealed class StandardAdvancedFilter : TokenFilter
    {
        private ITypeAttribute typeAtt;
        private ICharTermAttribute termAtt;

        public StandardAdvancedFilter(TokenStream input)
            : base(input)
        {
            termAtt = AddAttribute<ICharTermAttribute>();
            typeAtt = AddAttribute<ITypeAttribute>();
            posIncrAtt = AddAttribute<IPositionIncrementAttribute>();
            maxSynonyms = 1;
        }

        public static string SYNONYM_TOKEN_TYPE = "SYNONYM";

        private int maxSynonyms;

        private string[] stack = null;
        private int index = 0;
        private State current;
        private IPositionIncrementAttribute posIncrAtt;

        public override bool IncrementToken()
        {
            if (stack != null)
            {
                while (index < stack.Length)
                {
                    if (CreateToken(stack[index++], current))
                    {
                        return true;
                    }
                }
                index = 0;
                stack = null;
            }

            if (!m_input.IncrementToken())
                return false; // end of stream

            if (StandardTokenizer.TOKEN_TYPES[StandardTokenizer.EMAIL].Equals(this.typeAtt.Type))
            {
                stack = new string[1] { ("eXxxx-" + termAtt.ToString()) };
                index = 0;
                // Captures the e-mail token's attributes so the synonym token reuses its offsets
                // and other attribute values.
                current = this.CaptureState();
            }
            return true;
        }



        private bool CreateToken(string synonym, State current)
        {
            RestoreState(current);
            termAtt.SetEmpty().Append(synonym);
            typeAtt.Type = SYNONYM_TOKEN_TYPE;
            // An increment of 0 keeps the synonym at the e-mail's position instead of advancing to
            // the next one.
            posIncrAtt.PositionIncrement = 0;
            return true;
        }

        public override void Reset()
        {
            base.Reset();
            stack = null;
            index = 0;
            current = null;
        }
    }
}
