/*
 * Defines the telemetry attribute key strings used across the monitoring code and groups them into
 * read-only lists: identity span attributes, bounded span attributes, metric label names, the
 * label set for server request duration, and the accepted outcome and environment values. The
 * lists reference the same compile-time constants, so changing a constant's value changes the
 * emitted key everywhere it is used. The class holds no other state.
 */
namespace Dalrotix.Monitoring.OpenTelemetry;

public static class DalrotixAttributes
{
    /// <summary>
    /// Most keys carry a "dalrotix." prefix, but some, such as user.id, session.id and audit.id,
    /// are unprefixed. Both forms are emitted exactly as written here.
    /// </summary>
    public const string UserId = "user.id";
    public const string UserNamespace = "dalrotix.user.namespace";
    public const string RequestId = "dalrotix.request.id";
    public const string DesktopSessionId = "desktop.session.id";
    public const string SessionId = "session.id";

    public const string TenantId = "dalrotix.tenant.id";
    public const string AccountId = "dalrotix.account.id";
    public const string SubscriptionId = "dalrotix.subscription.id";
    public const string PrincipalId = "dalrotix.principal.id";
    public const string PrincipalKind = "dalrotix.principal.kind";
    public const string DeviceId = "dalrotix.device.id";
    public const string RelayInstallationId = "dalrotix.relay.installation.id";
    public const string RelayFrameId = "dalrotix.relay.frame.id";
    public const string ConnectorBindingId = "dalrotix.connector.binding.id";
    public const string AuditId = "audit.id";
    public const string AuditPhase = "audit.phase";

    public const string OperationId = "dalrotix.operation.id";
    public const string JobId = "dalrotix.job.id";
    public const string RunId = "dalrotix.run.id";
    public const string AttemptId = "dalrotix.attempt.id";
    public const string AttemptNumber = "dalrotix.attempt.number";

    public const string Operation = "operation";
    public const string Outcome = "outcome";
    public const string ErrorType = "error.type";
    public const string HttpRequestMethod = "http.request.method";
    public const string HttpResponseStatusCode = "http.response.status_code";
    public const string PyroscopeProfileId = "pyroscope.profile.id";
    /// <summary>
    /// Two distinct keys exist for the deployment environment. Neither of them appears in any of
    /// the lists below.
    /// </summary>
    public const string DeploymentEnvironmentName = "deployment.environment.name";
    public const string DeploymentEnvironment = "deployment.environment";
    public const string OsType = "os.type";
    public const string GeoCountryIsoCode = "geo.country.iso_code";
    /// <summary>
    /// This is an instrument name rather than an attribute key. MetricStream compares each
    /// instrument's name against it to choose the server-duration tag keys and the larger
    /// cardinality limit.
    /// </summary>
    public const string HttpServerRequestDuration = "http.server.request.duration";

    /// <summary>
    /// Holds the id-valued keys. PrincipalKind and AttemptNumber are placed in
    /// BoundedSpanAttributes instead, unlike their PrincipalId and AttemptId counterparts.
    /// </summary>
    public static readonly IReadOnlyList<string> IdentitySpanAttributes =
    [
        UserId,
        UserNamespace,
        RequestId,
        DesktopSessionId,
        SessionId,
        TenantId,
        AccountId,
        SubscriptionId,
        PrincipalId,
        DeviceId,
        RelayInstallationId,
        RelayFrameId,
        ConnectorBindingId,
        AuditId,
        OperationId,
        JobId,
        RunId,
        AttemptId
    ];

    public static readonly IReadOnlyList<string> BoundedSpanAttributes =
    [
        PyroscopeProfileId,
        Operation,
        HttpRequestMethod,
        HttpResponseStatusCode,
        Outcome,
        ErrorType,
        AuditPhase,
        PrincipalKind,
        AttemptNumber,
        GeoCountryIsoCode
    ];

    /// <summary>
    /// The first five entries reuse the dotted constants. The remaining seven are literal
    /// snake_case names with no constant in this class, so both naming styles appear in this one
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> MetricLabels =
    [
        Operation,
        Outcome,
        ErrorType,
        HttpRequestMethod,
        HttpResponseStatusCode,
        "connector_type",
        "status_code",
        "reason",
        "event_type",
        "ai_client_provider",
        "status",
        "alert_name"
    ];

    /// <summary>
    /// The country code is the only entry in this label list.
    /// </summary>
    public static readonly IReadOnlyList<string> HttpServerDurationLabels =
    [
        GeoCountryIsoCode
    ];

    /// <summary>
    /// There are four accepted outcome values, and "denied" is a separate value from "failure".
    /// </summary>
    public static readonly IReadOnlyList<string> Outcomes =
    [
        "success",
        "failure",
        "cancelled",
        "denied"
    ];

    /// <summary>
    /// There are four environment names, held in a fixed order.
    /// </summary>
    public static readonly IReadOnlyList<string> Environments =
    [
        "production",
        "staging",
        "testing",
        "development"
    ];
}
