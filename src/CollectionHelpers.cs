/*
 * Small collection helpers: appending the tail of a string from a position, and emptiness tests
 * for arrays and lists that throw ArgumentNullException on null.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class CollectionHelpers
{
	/// <summary>
	/// Appends value from pos to its end; a pos equal to value.Length appends nothing.
	/// </summary>
	internal static StringBuilder AppendTail(StringBuilder builder, string value, int pos)
	{
		return builder.Append(value, pos, value.Length - pos);
	}

	internal static bool ArrayHasItems<T>(T[] array)
	{
		if (array == null)
		{
			throw new ArgumentNullException();
		}
		return array.Length != 0;
	}

	internal static bool ListHasItems<T>(List<T> list)
	{
		if (list == null)
		{
			throw new ArgumentNullException();
		}
		return list.Count != 0;
	}
}
