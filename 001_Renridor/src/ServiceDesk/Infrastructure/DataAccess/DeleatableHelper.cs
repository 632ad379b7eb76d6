/*
 * Adds or strips a "[ID]" prefix on a text, keyed by the entity's ID; for ID 42, "Printer" becomes
 * "[42]Printer" and back.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
	public class DeleatableHelper
	{
		public static string Rename( string text, IEntity entity)
		{
			string idPrefix = "[" + entity.ID + "]";
			// The prefix check makes Rename idempotent, so renaming twice adds only one prefix.
			if( !text.StartsWith( idPrefix ) )
			{
				text = idPrefix + text;
			}
			return text;
		}

		public static string Reset( string text, IEntity entity )
		{
			string idPrefix = "[" + entity.ID + "]";
			// Text without this entity's prefix is returned unchanged.
			if( text.StartsWith( idPrefix ) )
			{
				text = text.Substring(idPrefix.Length);
			}
			return text;
		}
	}
}
