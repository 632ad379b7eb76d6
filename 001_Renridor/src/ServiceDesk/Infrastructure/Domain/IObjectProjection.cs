/*
 * Declares a projection that turns objects into a DataView. The key field, source name, field
 * names, headers and sort expressions describe the view's columns.
 */
using System.Collections;
using System.Data;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Summary description for IObjectProjection.
	/// </summary>
	public interface IObjectProjection
	{

		#region Mutator Methods

		DataView Project(IEnumerable objects);

		#endregion


		#region Accessor Methods

		string DataKeyField { get; }
		string DataSourceName { get; }
		string[] DataFieldNames { get; }
		string[] ColumnHeaders { get; }
		string[] SortExpressions { get; }

		#endregion
	}
}
