using RenridorAntiSpam.SpamFilter.Knowledge;

namespace RenridorAntiSpam.SpamFilter
{
    /// <summary>
    /// A filter that learns from texts marked spam or ham and then judges new texts.
    /// </summary>
    public interface ISpamFilter
    {
        /// <summary>
        /// The knowledge the filter reads and updates; set it before use.
        /// </summary>
        IKnowledge Knowledge { set; }

        /// <summary>
        /// Learns that the text is spam (isSpam true) or ham (isSpam false).
        /// </summary>
        void Learn(string text, bool isSpam);

        /// <summary>
        /// Tells whether the text is spam according to what has been learned.
        /// </summary>
        bool IsTextSpam(string text);
    }
}
