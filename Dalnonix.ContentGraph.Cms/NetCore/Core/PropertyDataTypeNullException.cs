/*
 * Internal exception type that carries only a message.
 */
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal class PropertyDataTypeNullException : Exception
    {
        public PropertyDataTypeNullException(string message) : base(message) { }
    }
}
