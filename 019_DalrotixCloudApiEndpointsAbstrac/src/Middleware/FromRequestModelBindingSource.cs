/*
 * Defines the binding source that FromRequestAttribute creates, which accepts values only from the
 * ModelBinding source.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Middleware;

public class FromRequestModelBindingSource()
    : BindingSource("FromModelBinding", "FromModelBinding", true, true)
{
    public override bool CanAcceptDataFrom(BindingSource bindingSource)
    {
        return bindingSource == ModelBinding;
    }
}
