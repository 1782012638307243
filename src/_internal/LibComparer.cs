using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace torneTec.Visualization.Layouter._internal
{
	/// <summary>
	/// 	<para>
	/// 		Provides comparator.
	/// 	</para>
	/// </summary>
	public class LibComparer : IComparer<ILibraryElement>
	{

		/// <summary>
		/// Compares two objects.
		/// </summary>
		/// <returns><list type="bullet">
		///    <item>
		/// 		0 = x and y are equal
		///           </item>
		///    <item>
		/// 		negativ = x is smaller than y
		///           </item>
		///    <item>
		/// 		positiv = x is greater than y
		///           </item>
		///   </list>
		/// </returns>
		public int Compare(ILibraryElement x, ILibraryElement y)
		{
			// Null elements or names compare as lesser than any name, so they sort first; ordinal
			// comparison is case-sensitive and culture-independent.
			return string.Compare(x?.DisplayName, y?.DisplayName, StringComparison.Ordinal);
		}
	}
}
