/*
 * Declares an asynchronous refresh-preview message send for one content reference.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

internal interface IContentIndexedMessageSender
{
    Task SendRefreshPreviewMessage(ContentReference contentReference);
}
