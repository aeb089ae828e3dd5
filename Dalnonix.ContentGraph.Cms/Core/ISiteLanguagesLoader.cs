/*
 * Contract that yields site languages as a sequence of strings.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public interface ISiteLanguagesLoader
    {
        IEnumerable<string> GetSiteLanguages();
    }
}
