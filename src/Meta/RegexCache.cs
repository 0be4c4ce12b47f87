/*
 * Caches compiled regular expressions by pattern text, so each pattern is compiled once and then
 * reused by Match.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Megalith.Meta {
	public static class RegexCache {
		private static readonly Dictionary<string, Regex> FExpressions = new Dictionary<string, Regex>();

		public static Regex QueryExpression(string expr) {
			if (!FExpressions.TryGetValue(expr, out Regex regex)) {
				// An invalid pattern throws here, before anything is added to the cache.
				regex = new Regex(expr);
				FExpressions.Add(expr, regex);
			}
			return regex;
		}

		public static bool Match(string expr, string data) {
			return QueryExpression(expr).IsMatch(data);
		}

	}	
}
