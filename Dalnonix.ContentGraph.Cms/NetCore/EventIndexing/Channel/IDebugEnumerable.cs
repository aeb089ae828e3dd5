/*
 * Declares a bare GetEnumerator without implementing IEnumerable<T>.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;

internal interface IDebugEnumerable<T>
{
    IEnumerator<T> GetEnumerator();
}
