using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
	/// <summary>
	/// GetAuthRequestHeaders class to helps get auth request headers
	/// </summary>
	public class GetAuthRequestHeaders
	{
		/// <summary>
		/// Get Custom Request Headers
		/// Auth header
		/// </summary>
		/// <param name="username">User name</param>
		/// <param name="roles">Roles</param>
		/// <returns>Dictionary contains headers name and value</returns>
		public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles)
		{
			// Roles are joined with commas, so a role name containing a comma would be split when
			// read back; an empty role list gives an empty string.
			return new Dictionary<string, string>
			{
				{ "cg-username", username },
				{ "cg-roles", string.Join(',', roles) },
				{ "cg-include-expired", "false" }
			};
		}
	}
}
