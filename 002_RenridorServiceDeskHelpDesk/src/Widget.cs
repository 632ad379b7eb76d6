/*
 * Entity registered as component HelpDesk.Widget that holds one placeholder name and value pair,
 * stored in the _name and _value fields.
 */
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk {
	[Component(Name = "HelpDesk.Widget")]
	public class Widget : EntityBase {
		private string _name;
		private string _value;
		public string PlaceHolderName {
			get { return _name; }
			set { _name = value; }
		}
		public string PlaceHolderValue {
			get { return _value; }
			set { _value = value; }
		}
	}
}
