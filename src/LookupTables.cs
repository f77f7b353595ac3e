/*
 * Holds one static map, shared by all code, from string keys to integer indexes.
 */
using System.Collections.Generic;

internal class LookupTables
{
	internal static Dictionary<string, int> KeyIndexes;
}
