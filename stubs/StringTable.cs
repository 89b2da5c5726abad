/*
 * Stand-in for the project's string table, which is not part of this repository. The real table
 * holds the project's hidden strings; none is decoded or written out here. Get(id) returns a
 * placeholder made from the id alone: "s" followed by the id. Two ids are joined to paths by
 * plain concatenation, so their placeholders keep that shape: 900, the split folder, ends with a
 * directory separator, and 1278, the piece suffix, starts with a dot.
 */
using System.IO;

namespace GestionArchivePop
{
	internal sealed class StringTable
	{
		public static readonly StringTable Strings = new StringTable();

		public string Get(int id)
		{
			if (id == 900)
				return "s" + id + Path.DirectorySeparatorChar;
			if (id == 1278)
				return ".s" + id;
			return "s" + id;
		}
	}
}
