// Stand-in for Google.Apis.Drive.v3 (DriveService, FilesResource with its List/Create requests, DriveBaseServiceRequest<>)
// and the Google.Apis.Drive.v3.Data shapes File/FileList, which no registry here serves: only what the Drive client calls.
// The REST calls go through Google.Apis' BaseClientService.
using System;
using System.Collections.Generic;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Stubs;
using Google.Apis.Util;
using Newtonsoft.Json;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public static class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
        }

        /// <summary>
        /// The initializer's Serializer is replaced here by a camel-case Newtonsoft one; the real
        /// DriveService keeps the serializer the initializer brings.
        /// </summary>
        public DriveService(Initializer initializer) : base(StandardRequest<object>.WithCamelCase(initializer))
        {
            Files = new FilesResource(this);
        }

        public virtual FilesResource Files { get; }

        public override string Name => "drive";
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/drive/v3/";
        public override string BasePath => "drive/v3/";
        public override IList<string> Features => new List<string>();
    }

    public abstract class DriveBaseServiceRequest<TResponse> : StandardRequest<TResponse>
    {
        protected DriveBaseServiceRequest(IClientService service) : base(service)
        {
        }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service) => _service = service;

        public virtual ListRequest List() => new(_service);

        public virtual CreateRequest Create(File body) => new(_service, body);

        /// <summary>
        /// Only q and pageSize are sent, besides fields and quotaUser; the real ListRequest also
        /// has PageToken, OrderBy, Corpora and Spaces, among others.
        /// </summary>
        public class ListRequest : DriveBaseServiceRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "files";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("q", "query");
                AddParameter("pageSize", "query");
            }
        }

        public class CreateRequest : DriveBaseServiceRequest<File>
        {
            private readonly File _body;

            public CreateRequest(IClientService service, File body) : base(service) => _body = body;

            public override string MethodName => "create";
            public override string HttpMethod => "POST";
            public override string RestPath => "files";

            protected override object GetBody() => _body;
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }

        [JsonProperty("createdTime")]
        public DateTimeOffset? CreatedTimeDateTimeOffset { get; set; }
    }

    public class FileList
    {
        public string NextPageToken { get; set; }
        public IList<File> Files { get; set; }
    }
}
