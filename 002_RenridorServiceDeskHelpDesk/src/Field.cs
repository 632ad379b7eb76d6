/*
 * Holds a string property accessor together with a field name and maximum length. All three are
 * set only by the constructor and are read-only from outside.
 */
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
	public class Field
	{
		public Field(PropertyConstraint<string>.PropertyReturningDelegate my_delegate, string fieldName, uint maxLength)
		{
			Delegate = my_delegate;
			FieldName = fieldName;
			MaxLength = maxLength;
		}

		public PropertyConstraint<string>.PropertyReturningDelegate Delegate { get; private set; }
		public string FieldName { get; private set; }
		public uint MaxLength { get; private set; }
	}
}
