/*
 * Spam-filter knowledge store backed by the data repository. Per-word statistics are read and
 * added as ExtendedWordInfo entities, and ham/spam totals come from a SpamFilterStatistics entity
 * loaded once at construction. The probability properties are derived from those two totals.
 */
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.ImportExport;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using RenridorAntiSpam.SpamFilter.Knowledge;

namespace Renridor.ServiceDesk.HelpDesk.SpamFilter
{
    [Component(Name = "SpamFilterKnowledgeRepository")]
    public class SpamFilterKnowledgeRepository : RepositoryBase<ExtendedWordInfo>, IKnowledge
    {
        private SpamFilterStatisticsRepository _statisticsRepository;
        private SpamFilterStatistics _statistics;
        
        /// <summary>
        /// This constructor leaves the statistics repository and entity unset.
        /// </summary>
        public SpamFilterKnowledgeRepository()
        {
        }

        public SpamFilterKnowledgeRepository(IDataRepository dataRepository, SpamFilterStatisticsRepository statisticsRepository)
            : base(dataRepository)
        {
            _statisticsRepository = statisticsRepository;
            // The statistics entity is fetched once here. The counter methods below change this
            // in-memory instance.
            _statistics = _statisticsRepository.GetEntity();
        }

        public WordInfo GetWordInfo(string word)
        {
            // Words are lowercased before lookup, so "FREE" and "free" share one entry.
            return (ExtendedWordInfo) DataRepository.FindUniqueResult(CriteriaQuery.For<ExtendedWordInfo>()
                                                                .AddAnd(Restrictions.Eq("Word", word.ToLower())));
        }

        public long OccurencesHam {
            get { return _statistics.TotalHam; }
            set { _statistics.TotalHam = value; }
        }

        public long OccurencesSpam {
            get { return _statistics.TotalSpam; }
            set { _statistics.TotalSpam = value; }
        }

        public void IncreaseHamCount()
        {
            _statistics.TotalHam = _statistics.TotalHam + 1;
        }

        public void IncreaseSpamCount()
        {
            _statistics.TotalSpam = _statistics.TotalSpam + 1;
        }

        public double ProbabilityOfHam {
            // Example: 30 ham and 10 spam give 30/40 = 0.75. With both totals at zero, the double
            // division yields NaN.
            get { return (OccurencesHam / (double) (OccurencesHam + OccurencesSpam)); }
        }

        public double ProbabilityOfSpam {
            get { return (OccurencesSpam / (double) (OccurencesHam + OccurencesSpam)); }
        }

        public double ProbabilityRatio {
            // Example: 10 spam and 30 ham give about 0.333. With zero ham the result is Infinity,
            // or NaN if spam is also zero.
            get { return OccurencesSpam / (double)OccurencesHam;  }
        }

        public void SetWordInfo(string word, WordInfo wordInfo)
        {
            // Only non-extended infos are wrapped and added. An ExtendedWordInfo, such as one
            // returned by GetWordInfo, is not added again here.
            if (!(wordInfo is ExtendedWordInfo)){
                DataRepository.Add(new ExtendedWordInfo(word, wordInfo));
            }
        }
    }
}
