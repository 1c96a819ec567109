/*
 * Reports whether any of nine rendered-status fields on a URL resource shows a difference between
 * response and render, returning true at the first field that does.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    using Dalrotix.Core.Content;

    public static class UrlResourceExtensions
    {
        public static bool HasResponseVsRenderChanges(this UrlResource urlResource)
        {
            // The HasValue check makes an unset status count as no change; without it, the lifted
            // comparison null != NoChange is true and a null field would return true. For example,
            // all fields null gives false, while TitleRenderStatus set to any value other than
            // NoChange gives true.
            if (urlResource.NoindexRenderStatus.HasValue &&
                urlResource.NoindexRenderStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.NofollowRenderStatus.HasValue &&
                urlResource.NofollowRenderStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.MetaDescriptionRenderedStatus.HasValue &&
                urlResource.MetaDescriptionRenderedStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.MetaRobotsRenderStatus.HasValue &&
                urlResource.MetaRobotsRenderStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.TitleRenderStatus.HasValue &&
                urlResource.TitleRenderStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.CanonicalRenderStatus.HasValue &&
                urlResource.CanonicalRenderStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.Header1RenderedStatus.HasValue &&
                urlResource.Header1RenderedStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.WordsRenderedStatus.HasValue &&
                urlResource.WordsRenderedStatus != RenderedStatus.NoChange)
                return true;

            if (urlResource.OutgoingLinkRenderStatus.HasValue &&
                urlResource.OutgoingLinkRenderStatus != RenderedStatus.NoChange)
                return true;

            return false;
        }
    }
}
