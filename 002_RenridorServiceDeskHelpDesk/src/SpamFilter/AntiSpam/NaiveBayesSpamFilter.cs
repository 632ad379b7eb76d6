using System;
using System.Collections.Generic;
using System.Text;
using RenridorAntiSpam.SpamFilter;
using RenridorAntiSpam.SpamFilter.Knowledge;

namespace RenridorAntiSpam.SpamFilter.Filter
{
    /// <summary>
    /// Naive-Bayes word filter. A text is split into lower-case words (letters, digits and
    /// underscores); each distinct word of a learned text adds one to that word's ham or spam
    /// count. A text is spam when its spam probability is above <see cref="SpamThreshold"/>.
    /// The learned messages are counted under a key no word can have, as the knowledge's message
    /// counts also count the messages checked.
    /// </summary>
    public class NaiveBayesSpamFilter : ISpamFilter
    {
        /// <summary>
        /// Spam probability above which a text is spam; exactly 0.5 (e.g. no word learned) is ham.
        /// </summary>
        public const double SpamThreshold = 0.5;

        // Shorter words carry no meaning; longer ones are mostly encoded data.
        private const int MinWordLength = 2;
        private const int MaxWordLength = 64;

        private const string LearnedMessagesKey = "#learned messages";

        private IKnowledge _knowledge;

        /// <summary>
        /// The knowledge the filter reads and updates.
        /// </summary>
        public IKnowledge Knowledge
        {
            set { _knowledge = value; }
        }

        /// <summary>
        /// Counts the text as one ham or spam message and adds one to the matching count of
        /// each distinct word in it.
        /// </summary>
        public void Learn(string text, bool isSpam)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            IKnowledge knowledge = GetKnowledge();

            if (isSpam)
            {
                knowledge.IncreaseSpamCount();
            }
            else
            {
                knowledge.IncreaseHamCount();
            }

            List<string> words = Tokenize(text);
            words.Add(LearnedMessagesKey);
            foreach (string word in words)
            {
                WordInfo wordInfo = knowledge.GetWordInfo(word) ?? new WordInfo();
                if (isSpam)
                {
                    wordInfo.OccurencesSpam = wordInfo.OccurencesSpam + 1;
                }
                else
                {
                    wordInfo.OccurencesHam = wordInfo.OccurencesHam + 1;
                }
                knowledge.SetWordInfo(word, wordInfo);
            }
        }

        /// <summary>
        /// True when the spam probability of the text is above <see cref="SpamThreshold"/>.
        /// </summary>
        public bool IsTextSpam(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            return GetSpamProbability(text) > SpamThreshold;
        }

        /// <summary>
        /// Naive-Bayes spam probability of the text, both classes taken as equally likely, so a
        /// text of words never learned is ham. Each known word adds P(word|spam) / P(word|ham),
        /// where P(word|class) = (count + 1) / (learned messages + 2). Words never learned are
        /// left out. Summed as logarithms.
        /// </summary>
        private double GetSpamProbability(string text)
        {
            IKnowledge knowledge = GetKnowledge();
            WordInfo learned = knowledge.GetWordInfo(LearnedMessagesKey) ?? new WordInfo();
            long spamMessages = Math.Max(0L, learned.OccurencesSpam);
            long hamMessages = Math.Max(0L, learned.OccurencesHam);

            double logOdds = 0;

            foreach (string word in Tokenize(text))
            {
                WordInfo wordInfo = knowledge.GetWordInfo(word);
                if (wordInfo == null)
                {
                    continue;
                }
                long inSpam = Math.Max(0L, wordInfo.OccurencesSpam);
                long inHam = Math.Max(0L, wordInfo.OccurencesHam);
                if (inSpam == 0 && inHam == 0)
                {
                    continue;
                }
                // A word count above its message count (counts edited elsewhere) must not
                // give a probability above one.
                double pWordGivenSpam = (inSpam + 1.0) / (Math.Max(spamMessages, inSpam) + 2.0);
                double pWordGivenHam = (inHam + 1.0) / (Math.Max(hamMessages, inHam) + 2.0);
                logOdds += Math.Log(pWordGivenSpam / pWordGivenHam);
            }

            return 1.0 / (1.0 + Math.Exp(-logOdds));
        }

        private IKnowledge GetKnowledge()
        {
            if (_knowledge == null)
            {
                throw new InvalidOperationException("The spam filter has no knowledge; set Knowledge first.");
            }
            return _knowledge;
        }

        /// <summary>
        /// Distinct lower-case words of the text, in order of first appearance.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            List<string> words = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder current = new StringBuilder();

            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : ' ';
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    current.Append(char.ToLowerInvariant(c));
                    continue;
                }
                if (current.Length >= MinWordLength && current.Length <= MaxWordLength)
                {
                    string word = current.ToString();
                    if (seen.Add(word))
                    {
                        words.Add(word);
                    }
                }
                current.Length = 0;
            }
            return words;
        }
    }
}
