/*
 * A marker property type that appears in the None list of referencing types and is meant to be
 * used only as a Type. Reading or setting any of its members as a real property throws
 * NotImplementedException.
 */
using EPiServer.Core;
using System;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    internal class NoReferencingProperty : PropertyData
    {
        public override object Value { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override PropertyDataType Type => throw new NotImplementedException();

        public override Type PropertyValueType => throw new NotImplementedException();

        public override void ParseToSelf(string value)
        {
            throw new NotImplementedException();
        }

        protected override void SetDefaultValue()
        {
            throw new NotImplementedException();
        }
    }
}
