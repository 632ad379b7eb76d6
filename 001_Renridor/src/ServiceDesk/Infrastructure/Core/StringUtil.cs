/*
 * Whitespace and length helpers for display strings; a null argument makes both of them throw.
 */
using System;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
	static public class StringUtil
	{
		public static string NormalizeWhitespace(string s)
		{
			s = s.Trim().Replace(System.Environment.NewLine, " ").Replace("\t", " ");
			return s;
		}


		public static string ShortenString(string s, int len)
		{
			if (s.Length <= len)
				return s;
			
			// The cut text is trimmed, so "ab cd" with len 3 gives "ab...", and the result can be
			// up to three characters longer than len.
			return s.Substring(0, len).Trim() + "...";
		}
	}
}
