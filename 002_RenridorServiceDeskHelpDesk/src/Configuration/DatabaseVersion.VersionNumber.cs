/*
 * Persisted entity holding a database version string and a DateTime InputDate as plain get/set
 * properties; the partial class is also registered as a component.
 */
using System;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration{
	[Component]
	public partial class DatabaseVersion : EntityBase {
		private string _versionNumber;
		private DateTime _inputDate;

		public virtual string VersionNumber {
			get { return _versionNumber; }
			set { _versionNumber = value; }
		}

		public virtual DateTime InputDate {
			get { return _inputDate; }
			set { _inputDate = value; }
		}
	}
}
