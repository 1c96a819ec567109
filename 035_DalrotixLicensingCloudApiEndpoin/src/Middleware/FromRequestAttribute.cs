/*
 * Lets a property or parameter opt into a custom binding source. That source accepts data only
 * from general model binding and is greedy, so it binds the whole model from the request.
 */
#pragma warning disable CS1591
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Middleware;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public class FromRequestAttribute : Attribute, IBindingSourceMetadata
{
    /// <summary>
    /// Each read of this property returns a new source object.
    /// </summary>
    public BindingSource BindingSource => new FromRequestModelBindingSource();
}

public class FromRequestModelBindingSource : BindingSource
{
    /// <summary>
    /// isGreedy: true binds the whole target at once, with no per-property name prefix.
    /// isFromRequest: true marks the data as coming from the HTTP request.
    /// </summary>
    public FromRequestModelBindingSource() 
        : base(id: "FromModelBinding", displayName: "FromModelBinding",
            isGreedy: true, isFromRequest: true)
    {
    }

    /// <summary>
    /// Only the framework's ModelBinding source matches, so every other source is refused.
    /// </summary>
    public override bool CanAcceptDataFrom(BindingSource bindingSource)
        => bindingSource == BindingSource.ModelBinding;
}
