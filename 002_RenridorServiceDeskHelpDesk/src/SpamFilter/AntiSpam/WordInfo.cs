namespace RenridorAntiSpam.SpamFilter.Knowledge
{
    /// <summary>
    /// How many ham and how many spam messages a word has been learned from.
    /// </summary>
    public class WordInfo
    {
        private long _occurencesHam;
        private long _occurencesSpam;

        /// <summary>
        /// Creates a word info with both counts at zero.
        /// </summary>
        public WordInfo()
        {
        }

        /// <summary>
        /// Number of learned ham messages that contained the word.
        /// </summary>
        public virtual long OccurencesHam
        {
            get { return _occurencesHam; }
            set { _occurencesHam = value; }
        }

        /// <summary>
        /// Number of learned spam messages that contained the word.
        /// </summary>
        public virtual long OccurencesSpam
        {
            get { return _occurencesSpam; }
            set { _occurencesSpam = value; }
        }
    }
}
