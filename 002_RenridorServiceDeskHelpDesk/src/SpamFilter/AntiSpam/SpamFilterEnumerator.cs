using RenridorAntiSpam.SpamFilter;

namespace RenridorAntiSpam.SpamFilter.Filter
{
    /// <summary>
    /// Hands out the spam filter to use.
    /// </summary>
    public static class SpamFilterEnumerator
    {
        /// <summary>
        /// Returns a new instance of the best filter available, the naive-Bayes word filter.
        /// Its Knowledge must be set before use.
        /// </summary>
        public static ISpamFilter GetBestSpamFilter()
        {
            return new NaiveBayesSpamFilter();
        }
    }
}
