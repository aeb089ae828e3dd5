/*
 * Chains the handlers it is given, first outermost, over an inner handler.
 */
using System;
using System.Net.Http;

namespace Dalnonix.Query.Base.Connection
{
    public class DelegatingHandlerFactory
    {
        private readonly Func<DelegatingHandler[]> _handlers;

        public DelegatingHandlerFactory(Func<DelegatingHandler[]> handlers)
        {
            _handlers = handlers;
        }

        public HttpMessageHandler Create(HttpMessageHandler innerHandler)
        {
            var handlers = _handlers();
            // Going from last to first makes the first handler outermost: for [A, B] over H, B
            // wraps H, then A wraps B and A is returned; an empty array returns H unchanged.
            for (var i = handlers.Length - 1; i >= 0; i--)
            {
                handlers[i].InnerHandler = innerHandler;
                innerHandler = handlers[i];
            }

            return innerHandler;
        }
    }
}
