/*
 * Reports the languages in use as a sequence of language names.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

/// <summary>
/// Gets available languages in the system
/// </summary>
public interface ILanguagesResolver
{
    IEnumerable<string> GetUsedLanguages();
}
