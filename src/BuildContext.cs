/*
 * Plain mutable holder for a build id and a table-fetched flag.
 */
namespace Fenbeno.Connectors.RestConnector
{
	internal class BuildContext
	{
		public string BuildId { get; set; }
		public bool IsTableFetched { get; set; }
	}
}
