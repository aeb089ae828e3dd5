/*
 * Narrows MVC controller discovery to concrete, non-nested, non-open-generic classes that carry
 * the controller attribute and sit in the type argument's assembly; visibility is not checked, so
 * internal classes qualify.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Dalnonix.ContentGraph.CmsCore
{
    internal sealed class InternalMvcControllerFeatureProvider<TApiAssemblyType> : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
        {
            if (!typeInfo.IsClass || typeInfo.IsAbstract || typeInfo.IsNested || typeInfo.ContainsGenericParameters)
            {
                return false;
            }

            return typeInfo.Assembly == typeof(TApiAssemblyType).Assembly && typeInfo.IsDefined(typeof(ControllerAttribute));
        }
    }
}
