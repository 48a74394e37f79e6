/*
 * Plain struct grouping a string value, a level, a multivalue flag and an index list.
 */
using System.Collections.Generic;

namespace TorroTec {

public struct ResponseData
{
	public bool initialized;

	public string value;

	public int level;

	public bool multivalue;

	public List<int> indexes;
}
}
