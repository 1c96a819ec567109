/*
 * Response that carries hint predicates and column names; both lists start empty, so callers can
 * add to them without null checks.
 */
using System.Collections.Generic;
using Dalrotix.Core.HttpServer.Models;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public class HintGetResponse : BaseResponse
{
    public List<Predicate> Predicates { get; set; }
    public List<string> Columns { get; set; }

    public HintGetResponse()
    {
        Predicates = [];
        Columns = [];
    }
}
