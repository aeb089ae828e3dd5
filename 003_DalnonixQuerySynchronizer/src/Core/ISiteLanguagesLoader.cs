/*
 * Contract that returns the site's languages as a sequence of strings.
 */
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Core
{
    public interface ISiteLanguagesLoader
    {
        IEnumerable<string> GetSiteLanguages();
    }
}
