// Stand-in for Google.Apis.Sheets.v4 (SheetsService, SpreadsheetsResource and its Get/BatchUpdate requests), which no
// registry here serves: only what the Sheets export calls. The REST calls go through Google.Apis' BaseClientService.
using System.Collections.Generic;
using Google.Apis.Services;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Stubs;
using Google.Apis.Util;

namespace Google.Apis.Sheets.v4;

public class SheetsService : BaseClientService
{
    public static class Scope
    {
        public const string Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
    }

    /// <summary>
    /// As in the Drive service here, the initializer's Serializer is replaced by a camel-case one;
    /// the real SheetsService keeps the one it is given.
    /// </summary>
    public SheetsService(Initializer initializer) : base(StandardRequest<object>.WithCamelCase(initializer))
    {
        Spreadsheets = new SpreadsheetsResource(this);
    }

    public virtual SpreadsheetsResource Spreadsheets { get; }

    public override string Name => "sheets";
    public override string BaseUri => BaseUriOverride ?? "https://sheets.googleapis.com/";
    public override string BasePath => "";
    public override IList<string> Features => new List<string>();
}

public class SpreadsheetsResource
{
    private readonly IClientService _service;

    public SpreadsheetsResource(IClientService service) => _service = service;

    public virtual GetRequest Get(string spreadsheetId) => new(_service, spreadsheetId);

    public virtual BatchUpdateRequest BatchUpdate(BatchUpdateSpreadsheetRequest body, string spreadsheetId) =>
        new(_service, body, spreadsheetId);

    /// <summary>
    /// Only the spreadsheet id is sent; the real GetRequest also takes Ranges and IncludeGridData.
    /// </summary>
    public class GetRequest : StandardRequest<Spreadsheet>
    {
        public GetRequest(IClientService service, string spreadsheetId) : base(service) => SpreadsheetId = spreadsheetId;

        [RequestParameter("spreadsheetId", RequestParameterType.Path)]
        public virtual string SpreadsheetId { get; }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "v4/spreadsheets/{spreadsheetId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("spreadsheetId", "path");
        }
    }

    public class BatchUpdateRequest : StandardRequest<BatchUpdateSpreadsheetResponse>
    {
        private readonly BatchUpdateSpreadsheetRequest _body;

        public BatchUpdateRequest(IClientService service, BatchUpdateSpreadsheetRequest body, string spreadsheetId) : base(service)
        {
            _body = body;
            SpreadsheetId = spreadsheetId;
        }

        [RequestParameter("spreadsheetId", RequestParameterType.Path)]
        public virtual string SpreadsheetId { get; }

        public override string MethodName => "batchUpdate";
        public override string HttpMethod => "POST";
        public override string RestPath => "v4/spreadsheets/{spreadsheetId}:batchUpdate";

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("spreadsheetId", "path");
        }
    }
}
