using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Core.Audits.Validators;
using Dalrotix.Api.Core.Hints.Mappers;
using Dalrotix.Api.Core.LostAndFound.Mappers;
using Dalrotix.Core.LostAndFound;
using Xunit;

namespace Dalrotix.Tests.Hints;

/// <summary>
/// The urlFilterId the hint lists hand out (HintCodeMap) must pass the audit_url_list validator and
/// resolve back to the same hint, as AuditService matches it; Lost &amp; Found states keep their
/// wire names both ways.
/// </summary>
public class UrlFilterIdTests
{
    [Fact]
    public void HintIdGivesAValidUrlFilterIdThatMatchesItsHint()
    {
        var code = HintCodeMap.ToApi("UrlPercentileOfOrganicVisits");

        Assert.Equal("url_percentile_of_organic_visits", code);
        Assert.True(new SampleAuditUrlsRequestValidator().Validate(new SampleAuditUrlsRequest(new string('a', 32), code)).IsValid);
        Assert.True(HintCodeMap.Matches("UrlPercentileOfOrganicVisits", code));
        Assert.False(HintCodeMap.Matches("UrlPercentileOfOrganicVisitsGa4", code));
    }

    [Theory]
    [InlineData("remained", LostAndFoundState.Remained)]
    [InlineData("new", LostAndFoundState.New)]
    [InlineData("missing", LostAndFoundState.NotFound)]
    public void LostAndFoundStatesRoundTrip(string wire, LostAndFoundState state)
    {
        Assert.Equal(state, LostAndFoundStateMap.FromApi(wire));
        Assert.Equal(wire, LostAndFoundStateMap.ToApi(state));
    }
}
