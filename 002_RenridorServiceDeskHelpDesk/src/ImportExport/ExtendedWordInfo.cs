/*
 * Wraps the anti-spam word statistics type as a storable entity with a numeric ID and keeps every
 * word in lower case. The copying constructor takes a word plus an existing WordInfo and copies
 * its ham and spam counts. IsNew is true while ID is still 0, and the record always reports itself
 * as editable and not deleted.
 */
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ImportExport
{
  /// <summary></summary>
  [Component]
  public class ExtendedWordInfo : RenridorAntiSpam.SpamFilter.Knowledge.WordInfo, IEntity
  {
    private long _id;

    /// <summary></summary>
    public ExtendedWordInfo()
    {
    }

    /// <summary></summary>
    public ExtendedWordInfo(string word, RenridorAntiSpam.SpamFilter.Knowledge.WordInfo wordInfo)
    {
      // Goes through the lower-casing Word setter, so "FREE" is stored as "free". A null word
      // throws.
      this.Word = word.ToLower();
      this.OccurencesHam = wordInfo.OccurencesHam;
      this.OccurencesSpam = wordInfo.OccurencesSpam;
    }

    /// <summary></summary>
    public string Word
    {
      // Both accessors lower-case using the current culture's rules.
      get { return _word.ToLower(); }
      set { _word = value.ToLower(); }
    }
    private string _word;

    /// <summary></summary>
    public bool IsDeleted
    {
      get { return false; }
    }

    /// <summary></summary>
    public bool IsEditable
    {
      get { return true; }
    }

    /// <summary></summary>
    public bool IsNew
    {
      // ID 0 means the record has not been stored yet.
      get { return this.ID == 0; }
    }

    /// <summary></summary>
    public long ID
    {
      get { return _id; }
      set { _id = value; }
    }
  }
}
