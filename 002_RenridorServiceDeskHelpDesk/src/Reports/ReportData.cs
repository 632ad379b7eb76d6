using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using NHibernate.Search.Attributes;
namespace Renridor.ServiceDesk.HelpDesk.Reports
{
	/// <summary>
	/// This is a class that is designed to hold intermediate data from report-query to
	/// webpage that displays it to user.
	/// <remarks>Actually it can hold any data, and not just reports!</remarks>
	/// </summary>
	[Indexed]
	public class ReportData
	{
		private string _title;
		private string _data;
		#region Properties
		#region Data
		[Field(Index.Tokenized)]
		public virtual string Data
		{
			get { return _data; }
			set { _data = value; }
		}
		#endregion
		#region Title
		[Field(Index.Tokenized)]
		public virtual string Title
		{
			get { return _title; }
			set { _title = value; }
		}
		#endregion
		#endregion
		#region CopyFrom(ReportData data)
		public virtual void CopyFrom(ReportData data)
		{
			// Copies all values from data onto this instance, so the caller's object and this one
			// stay separate.
			ObjectCloner.Clone(data, this);
		}
		#endregion
	}
}
