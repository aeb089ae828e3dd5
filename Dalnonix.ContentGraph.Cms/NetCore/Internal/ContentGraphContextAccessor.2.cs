using System.Threading;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
	/// <summary>
	/// Provides access to the current <see cref="ContentGraphContext"/>.
	/// </summary>
	public class ContentGraphContextAccessor
	{
		/// <summary>
		/// The field is static, so every accessor instance shares one value per async flow; a value
		/// set in an awaited method does not flow back to the caller.
		/// </summary>
		private static AsyncLocal<ContentGraphContext> _asyncLocalContext = new AsyncLocal<ContentGraphContext>();

		/// <summary>
		/// Gets or sets the <see cref="ContentGraphContext" />.
		/// </summary>
		public ContentGraphContext Context
		{
			get
			{
				return _asyncLocalContext.Value;
			}
			set
			{
				_asyncLocalContext.Value = value;
			}
		}
	}
}
