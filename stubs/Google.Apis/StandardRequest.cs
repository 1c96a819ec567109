// Stand-in for the request base of Google's generated Sheets client (Google.Apis.Sheets.v4), which no registry here
// serves. It hands the HTTP, JSON and auth work on to Google.Apis' ClientServiceRequest and adds
// the two standard query parameters the callers set (fields, quotaUser). Data classes are plain properties, sent as camelCase.
using Google.Apis.Discovery;
using Google.Apis.Json;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Stubs;

public abstract class StandardRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected StandardRequest(IClientService service) : base(service)
    {
        InitParameters();
    }

    [RequestParameter("fields", RequestParameterType.Query)]
    public virtual string Fields { get; set; }

    [RequestParameter("quotaUser", RequestParameterType.Query)]
    public virtual string QuotaUser { get; set; }

    protected void AddParameter(string name, string type) =>
        RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });

    protected override void InitParameters()
    {
        base.InitParameters();
        AddParameter("fields", "query");
        AddParameter("quotaUser", "query");
    }

    /// <summary>The REST APIs name their JSON fields in camelCase; the stand-in data classes are plain properties.</summary>
    internal static BaseClientService.Initializer WithCamelCase(BaseClientService.Initializer initializer)
    {
        var settings = NewtonsoftJsonSerializer.CreateDefaultSettings();
        settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        initializer.Serializer = new NewtonsoftJsonSerializer(settings);
        return initializer;
    }
}
