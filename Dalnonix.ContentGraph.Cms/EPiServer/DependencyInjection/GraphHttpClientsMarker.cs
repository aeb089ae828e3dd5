/*
 * Declares an empty internal sealed class that has no members, state or behavior.
 */
using Microsoft.AspNetCore.Builder;

namespace EPiServer.DependencyInjection
{
    internal sealed class GraphHttpClientsMarker
    {
    }
}
