using System;
using System.Collections.Generic;
using System.Linq;

namespace ReaderUtils
{
	public static class FlowPreferenceItemExtensions
	{
		public static string GetValue(this ICollection<FlowPreferenceItem> prefKeyList, string keyName)
		{
			// Matching is by name across all groups, and the method throws if two items share a
			// name. A missing name or a null value returns an empty string.
			var keyValue = prefKeyList.Where(x => x.Name == keyName).SingleOrDefault();
			if (keyValue != null)
			{
				return Convert.ToString(keyValue.Value);
			}
			else
				return string.Empty;
		}
	}
}
