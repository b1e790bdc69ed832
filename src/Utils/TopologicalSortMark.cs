/*
 * Marks for a depth-first topological sort: Temporary while a node is being visited, Permanent
 * once it is finished.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
	internal enum TopologicalSortMark
	{
		Temporary,
		Permanent
	}
}
