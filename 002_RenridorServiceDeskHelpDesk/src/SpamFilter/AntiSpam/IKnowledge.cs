namespace RenridorAntiSpam.SpamFilter.Knowledge
{
    /// <summary>
    /// What a spam filter has learned: message counts per class and counts per word.
    /// </summary>
    public interface IKnowledge
    {
        /// <summary>
        /// Returns the counts of a word, or null if the word has never been learned.
        /// </summary>
        WordInfo GetWordInfo(string word);

        /// <summary>
        /// Stores the counts of a word.
        /// </summary>
        void SetWordInfo(string word, WordInfo wordInfo);

        /// <summary>
        /// Number of ham messages counted.
        /// </summary>
        long OccurencesHam { get; set; }

        /// <summary>
        /// Number of spam messages counted.
        /// </summary>
        long OccurencesSpam { get; set; }

        /// <summary>
        /// Counts one more ham message.
        /// </summary>
        void IncreaseHamCount();

        /// <summary>
        /// Counts one more spam message.
        /// </summary>
        void IncreaseSpamCount();

        /// <summary>
        /// Share of ham among all counted messages.
        /// </summary>
        double ProbabilityOfHam { get; }

        /// <summary>
        /// Share of spam among all counted messages.
        /// </summary>
        double ProbabilityOfSpam { get; }

        /// <summary>
        /// Spam messages per ham message.
        /// </summary>
        double ProbabilityRatio { get; }
    }
}
