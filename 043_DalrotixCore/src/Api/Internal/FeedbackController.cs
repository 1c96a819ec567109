/*
 * Declares a sealed controller with no members of its own; all behaviour comes from
 * BaseController.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class FeedbackController : BaseController
    {
    }
}
