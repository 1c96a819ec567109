/*
 * Relay session that combines the drain coordinator, the installation-id provider and IDisposable,
 * and adds Start with an application token.
 */
#nullable enable

using Dalrotix.WebsiteAuditor.Infrastructure;
using System;
using System.Threading;

namespace Dalrotix.WebsiteAuditor.Abstractions.Relay;

public interface IRelaySession : IDesktopRelaySessionCoordinator, IRelayInstallationIdProvider, IDisposable
{
	void Start(CancellationToken applicationToken);

}
