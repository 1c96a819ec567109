using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Middleware;

/// <summary>
/// Marker attribute implementing IBindingSourceMetadata. This is used alongside
/// a Func class for determining binding source data. Useful for controllers and
/// reusable classes i.e Validators.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class FromRequestAttribute : Attribute, IBindingSourceMetadata
{
    /// <summary>
    /// A new source instance is returned on each read; comparisons therefore rely on the
    /// BindingSource id rather than on reference equality.
    /// </summary>
    public BindingSource? BindingSource => new FromRequestModelBindingSource();
}
