namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
	/// <summary>
	/// The context for content graph.
	/// </summary>
	public class ContentGraphContext
	{
		/// <summary>
		/// ContentGraphContext constructor
		/// </summary>
		/// <param name="name"></param>
		public ContentGraphContext(string name)
		{
			// Name is kept as given; null is accepted.
			Name = name;
		}

		/// <summary>
		/// Name of the content graph context
		/// </summary>
		public string Name { get; set; }
	}
}
