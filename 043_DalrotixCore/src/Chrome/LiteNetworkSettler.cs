using System.Collections.Concurrent;
using System.Text.Json;
using PuppeteerSharp;
using Serilog;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// A cheap, event-driven wait for a page's network and DOM to settle.
/// </summary>
public sealed class LiteNetworkSettler : IAsyncDisposable
{
	public LiteNetworkSettler(
		IPage page,
	  TimeSpan minQuiet,
	  TimeSpan maxTotal,
	  bool imagesEssential,
	  ILogger? logger = null,
	  CancellationToken ct = default,
	  TimeProvider? timeProvider = null,
	  RenderWaitLedger? ledger = null,
	  Func<CancellationToken, Task<DomActivity>>? domActivityProbe = null)
	{
		_page = page;
		_minQuiet = minQuiet;
		_maxTotal = maxTotal;
		_imagesEssential = imagesEssential;
		_logger = logger;
		_ct = ct;
		_timeProvider = timeProvider ?? TimeProvider.System;
		_ledger = ledger;
		_domActivityProbe = domActivityProbe ?? ProbePageDomActivityAsync;

		_startTimestamp = _timeProvider.GetTimestamp();
		_lastEssentialTimestamp = _startTimestamp;
		_lastDomMutationTimestamp = _startTimestamp;
	}

	public static readonly TimeSpan DomQuietBound = TimeSpan.FromSeconds(1);
	private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(100);
	private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1);
	public static readonly TimeSpan AnsweredIdle = TimeSpan.FromSeconds(1);
	private const int EndsBeforePoll = 3;
	private const int DomMutationsKept = 32;

	private string? _origin;
	private string? _navigationUrl;
	private string? _mainFrameId;
	private long _startTimestamp;
	private long _lastEssentialTimestamp;
	private long _lastDomMutationTimestamp;
	private volatile bool _domActivityKnown;
	private long _networkQuietTimestamp;
	private bool _networkQuiet;
	public bool HitCeiling { get; private set; }
	public TimeSpan RemainingBeforeCeiling { get; private set; }
	public IReadOnlyList<UnfinishedRequest> UnfinishedRequests { get; private set; } = Array.Empty<UnfinishedRequest>();

	private EventHandler<RequestEventArgs>? _onReq, _onFinished, _onFailed;
	private EventHandler<ResponseCreatedEventArgs>? _onResp;
	private EventHandler<NetworkDataReceivedEventArgs>? _onDataReceived;
	private EventHandler<WorkerEventArgs>? _onWorkerCreated;
	private Task<DomActivity>? _probeInFlight;
	private volatile bool _documentFinished;
	private volatile bool _waiting;
	private int _subscribed;
	internal Action? AfterNextStampClaim; // runs once, after the next idle demotion is claimed

	private readonly ConcurrentDictionary<string, long> _essentialInflight = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, long> _answeredProgress = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, RequestRecord> _requests = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, CallHistory> _calls = new(StringComparer.Ordinal);
	private readonly ConcurrentQueue<(string CallKey, long EndedAt)> _verdictsPending = new();
	private readonly ConcurrentBag<(string? EndpointKey, long StartedAt, long? EndedAt)> _apiCalls = new();
	private readonly List<long> _domMutations = new();
	private readonly List<long> _domElementMutations = new();
	private readonly List<WatchedWorker> _workers = new();

	private static readonly HashSet<string> CacheBusterParameters = new(StringComparer.OrdinalIgnoreCase)
	{
		"t", "_", "ts", "cb", "nocache", "rand", "r", "timestamp"
	};

	private readonly IPage _page;
	private readonly TimeSpan _minQuiet;
	private readonly TimeSpan _maxTotal;
	private readonly bool _imagesEssential;
	private readonly ILogger? _logger;
	private readonly CancellationToken _ct;
	private readonly TimeProvider _timeProvider;
	private readonly RenderWaitLedger? _ledger;
	private readonly Func<CancellationToken, Task<DomActivity>> _domActivityProbe;

	/// <summary>
	/// An essential request that was still open when the ceiling was reached.
	/// </summary>
	public sealed record UnfinishedRequest(string Url, string ResourceType, TimeSpan Age);

	internal (int Ended, int Verdicts) CallCounts(string callKey)
	{
		if (!_calls.TryGetValue(callKey, out var history))
			return (0, 0);

		return (Volatile.Read(ref history.Ended), Volatile.Read(ref history.Verdicts));
	}

	internal bool IsTracking(string requestId) => _requests.ContainsKey(requestId);

	public void Subscribe(string navigationUrl)
	{
		// A null or empty URL leaves the settler unsubscribed, so later calls do nothing.
		if (string.IsNullOrEmpty(navigationUrl))
			return;

		// throw an error if already subscribed
		if (Interlocked.Exchange(ref _subscribed, 1) == 1)
			throw new InvalidOperationException("Already subscribed.");

		_navigationUrl = navigationUrl;
		// The origin is computed once and used for same-origin checks on "Other" requests.
		_origin = GetOriginAsSpan(navigationUrl.AsSpan());

		// _startTimestamp was stamped in the constructor; it gets reset to the time of first subscribing
		_startTimestamp = _timeProvider.GetTimestamp();
		// The timestamps are written atomically because event handlers read them from other
		// threads.
		Interlocked.Exchange(ref _lastEssentialTimestamp, _startTimestamp);
		Interlocked.Exchange(ref _lastDomMutationTimestamp, _startTimestamp);

		_onReq = (_, e) =>
		{
			var r = e.Request;
			if (r.Id is not null)
				OnRequestStarted(r.Id, r.Url, ResourceTypeName(r.ResourceType, r.Url), r.Method?.Method, r.Headers, r);
		};

		_onResp = (_, e) =>
		{
			var r = e.Response?.Request;
			if (r?.Id is not null)
				OnResponse(r.Id, e.Response!.Headers);
		};

		_onFinished = (_, e) => OnRequestEnded(e.Request.Id, e.Request.Url, failed: false, pageRequest: e.Request);
		_onFailed = (_, e) => OnRequestEnded(e.Request.Id, e.Request.Url, failed: true, pageRequest: e.Request);

		_onWorkerCreated = (_, e) =>
		{
			var client = e.Worker?.Client;
			if (client is not null)
				OnWorkerCreated(client, e.Worker!.Url);
		};

		_page.Request += _onReq;
		_page.Response += _onResp;
		_page.RequestFinished += _onFinished;
		_page.RequestFailed += _onFailed;
		_page.WorkerCreated += _onWorkerCreated;

		// Data arriving for an answered API call counts as progress on that call.
		if (_page.Client is { } client)
		{
			_onDataReceived = (_, e) => ReportDataReceived(e.RequestId);
			client.NetworkDataReceived += _onDataReceived;
		}
	}

	private void OnRequestStarted(string id, string url, string rt, string? method, IDictionary<string, string>? headers, IRequest? pageRequest)
	{
		if (IsBlob(url.AsSpan()))
			return;                       // local blob/data — completes in microseconds

		long now = _timeProvider.GetTimestamp();

		bool isApiCall = rt is "Xhr" or "Fetch";

		// before essentiality, since the verdict can demote an endpoint's later requests
		string? callKey = isApiCall ? CallKey(method, url) : null;

		bool essential = IsEssential(pageRequest, rt, url, callKey, headers);

		// Every non-blob request is tracked, essential or not, so its end can be matched and API
		// calls recorded.
		_requests[id] = new RequestRecord(
			Essential: essential,
			StartTimestamp: now,
			ResourceType: rt,
			Url: url,
			CallKey: callKey,
			EndpointKey: isApiCall ? RenderWaitLedger.EndpointKey(url) : null);

		if (essential)
			_essentialInflight[id] = now;
	}

	private void OnResponse(string id, IDictionary<string, string>? headers)
	{
		// only essential requests still in flight matter here
		if (!_essentialInflight.ContainsKey(id))
			return;

		if (IsStreamingResponse(headers))
		{
			// a stream never finishes and so would pin the wait forever
			_essentialInflight.TryRemove(id, out _);
			return;
		}

		long now = _timeProvider.GetTimestamp();

		if (_requests.TryGetValue(id, out var record) && record.CallKey is not null)
			_answeredProgress[id] = now;

		// A response counts as essential activity, so the quiet period restarts from it as well as
		// from the request's end.
		Interlocked.Exchange(ref _lastEssentialTimestamp, now);
	}

	/// <summary>
	/// Whether the worker is a direct child target of the page; workers started by other
	/// workers are not watched.
	/// </summary>
	private bool IsPagesOwnWorker(string workerUrl)
	{
		var target = _page.Target;
		if (target is null)
			return true;

		// With no page target every worker is watched.
		foreach (var child in target.ChildTargets ?? Array.Empty<ITarget>())
			if (child.Type == TargetType.Worker && string.Equals(child.Url, workerUrl, StringComparison.Ordinal))
				return true;

		return false;
	}

	internal void OnWorkerCreated(ICDPSession client, string workerUrl)
	{
		if (!IsPagesOwnWorker(workerUrl))
			return;

		EventHandler<MessageEventArgs> onMessage = (_, e) => OnWorkerMessage(e.MessageID, e.MessageData);
		EventHandler<NetworkDataReceivedEventArgs> onData = (_, e) => ReportDataReceived(e.RequestId);

		lock (_workers)
			_workers.Add(new WatchedWorker(client, onMessage, onData));

		client.MessageReceived += onMessage;
		client.NetworkDataReceived += onData;

		// The worker's own script request, still in flight, ends with the worker starting.
		foreach (var (requestId, record) in _requests)
		{
			if (string.Equals(record.Url, workerUrl, StringComparison.Ordinal)
				&& string.Equals(record.ResourceType, "Script", StringComparison.Ordinal)
				&& _essentialInflight.ContainsKey(requestId))
			{
				OnRequestEnded(requestId, record.Url, failed: false, pageRequest: null);
				break;
			}
		}

		try
		{
			// Faults of the send are only logged; being unable to follow a worker's requests does
			// not stop the wait.
			client.SendAsync("Network.enable").ContinueWith(
				task => _logger?.Debug(task.Exception?.GetBaseException(), "{Url}: could not follow the requests of worker {WorkerUrl}", _navigationUrl, workerUrl),
				CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled |
				TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
		}
		catch (Exception ex)
		{
			// A send that throws synchronously is not reported by a faulted task, so log it here.
			_logger?.Debug(ex, "{Url}: could not follow the requests of worker {WorkerUrl}", _navigationUrl, workerUrl);
		}
	}

	/// <summary>
	/// Follows the Network events a worker's own session reports, feeding them into the same
	/// tracking as the page's requests. Fields are read defensively.
	/// </summary>
	internal void OnWorkerMessage(string method, JsonElement data)
	{
		switch (method)
		{
			case "Network.requestWillBeSent":
				if (data.TryGetProperty("requestId", out var reqId) &&
				    data.TryGetProperty("request", out var request) &&
				    request.TryGetProperty("url", out var url))
				{
					string u = url.GetString() ?? "";
					var rt = data.TryGetProperty("type", out var type) &&
					         Enum.TryParse<ResourceType>(type.GetString(), ignoreCase: true, out var parsed)
						         ? parsed
						         : (ResourceType)(-1);
					OnRequestStarted(
						reqId.GetString()!,
						u,
						ResourceTypeName(rt, u),
						request.TryGetProperty("method", out var m) ? m.GetString() : null,
						request.TryGetProperty("headers", out var h) ? Headers(h) : null,
						pageRequest: null);
				}

				break;

			case "Network.responseReceived":
				if (data.TryGetProperty("requestId", out var respId) &&
				    data.TryGetProperty("response", out var resp))
					OnResponse(respId.GetString()!, resp.TryGetProperty("headers", out var rh) ? Headers(rh) : null);
				break;

			case "Network.loadingFinished":
				if (data.TryGetProperty("requestId", out var finId))
					OnRequestEnded(finId.GetString()!, null, failed: false, pageRequest: null);
				break;

			case "Network.loadingFailed":
				if (data.TryGetProperty("requestId", out var failId))
					OnRequestEnded(failId.GetString()!, null, failed: true, pageRequest: null);
				break;
		}
	}

	private static Dictionary<string, string> Headers(JsonElement headers)
	{
		Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

		if (headers.ValueKind != JsonValueKind.Object)
			return result;

		foreach (var header in headers.EnumerateObject())
			result[header.Name] = header.Value.ValueKind == JsonValueKind.String
				? header.Value.GetString()!
				: header.Value.ToString();

		return result;
	}

	internal void ReportDataReceived(string requestId)
	{
		// only answered API calls are in the map, so everything else is dismissed by one lookup
		if (_answeredProgress.TryGetValue(requestId, out var seen))
			_answeredProgress.TryUpdate(requestId, _timeProvider.GetTimestamp(), seen);
	}

	private void OnRequestEnded(string id, string? url, bool failed, IRequest? pageRequest)
	{
		if (url is not null && IsBlob(url.AsSpan()))
			return;                    // we never tracked it

		long now = _timeProvider.GetTimestamp();

		// A request that was never tracked still has any in-flight entry dropped, so nothing can
		// hold the wait forever.
		if (!_requests.TryRemove(id, out var record))
		{
			_essentialInflight.TryRemove(id, out _);
			return;
		}

		// The main frame's document finishing restarts the ceiling, so the wait is timed from
		// the loaded document rather than from the start of navigation.
		if (pageRequest is not null
			&& string.Equals(record.ResourceType, "Document", StringComparison.Ordinal)
			&& IsMainFrame(pageRequest))
		{
			// Resetting the start restarts the ceiling; every later document finishing in the main
			// frame resets it again.
			Interlocked.Exchange(ref _startTimestamp, now);
			_documentFinished = true;
		}

		bool wasEssential = _essentialInflight.TryRemove(id, out _);
		_answeredProgress.TryRemove(id, out _);

		// a failed call is an unproductive verdict at once; a completed one waits for the DOM to show what it did
		if (record.CallKey is not null)
		{
			var history = _calls.GetOrAdd(record.CallKey, _ => new CallHistory());

			// A failed call is judged unproductive at once and does not enter the pending queue.
			if (failed)
			{
				Interlocked.Increment(ref history.Verdicts);
				Interlocked.Increment(ref history.Ended);
			}
			else
			{
				Interlocked.Increment(ref history.Ended);
				_verdictsPending.Enqueue((record.CallKey, now));
			}

			// A failed call is recorded without an end time, so the ledger gets no duration for
			// it.
			_apiCalls.Add((record.EndpointKey, record.StartTimestamp, failed ? null : now));
		}

		// A failed essential request frees the wait but does not restart the quiet period.
		if (wasEssential && !failed)
			Interlocked.Exchange(ref _lastEssentialTimestamp, now);
	}

	/// <summary>
	/// The settle loop. Blocks until <see cref="HasSettled"/> (quiet-ceiling boundaries only),
	/// cancelled, or <see cref="_ct"/> fires.
	/// </summary>
	public async Task WaitAsync(CancellationToken cancel = default)
	{
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(_ct, cancel);
		CancellationToken ct = linked.Token;
		using PeriodicTimer ticker = new(Tick, _timeProvider);

		// any window left from when the page was created, doesn't count
		if (!_documentFinished)
			Interlocked.Exchange(ref _startTimestamp, _timeProvider.GetTimestamp());

		_waiting = true;
		try
		{
			while (true)
			{
				ct.ThrowIfCancellationRequested();

				if (_documentFinished && _domActivityProbe is not null)
					await ProbeDomActivityAsync(ct).ConfigureAwait(false);

				if (HasSettled())
					return;

				await ticker.WaitForNextTickAsync(ct).ConfigureAwait(false);
			}
		}
		finally
		{
			// RemainingBeforeCeiling is the ceiling minus time since the start, clamped to zero,
			// and zero whenever the ceiling was hit.
			var spent = _maxTotal - _timeProvider.GetElapsedTime(Interlocked.Read(ref _startTimestamp));
			RemainingBeforeCeiling = HitCeiling || spent < TimeSpan.Zero ? TimeSpan.Zero : spent;

			// A probe that timed out may still fault later; its faults are observed so they do not
			// go unobserved.
			_probeInFlight?.ObserveFaults();     // an abandoned probe may still fault afterwards
			_probeInFlight = null;
			ReportToLedger();
		}
	}

	// Helpers reporting a single mutation age
	internal void ReportDomActivity(double millisecondsSinceLastMutation)
		=> ReportDomActivity(new DomActivity(Changes: new[] { millisecondsSinceLastMutation },
			ElementChanges: new[] { millisecondsSinceLastMutation }));

	internal void ReportTextOnlyDomActivity(double millisecondsSinceLastMutation)
		=> ReportDomActivity(new DomActivity(Changes: new[] { millisecondsSinceLastMutation },
			ElementChanges: Array.Empty<double>()));

	/// <summary>
	/// Records the mutation ages the page reported, replacing what an earlier report covered.
	/// </summary>
	internal void ReportDomActivity(DomActivity activity)
	{
		if (activity is null)
			return;

		long now = _timeProvider.GetTimestamp();
		List<long> changes = ToTimestamps(activity.Changes ?? Array.Empty<double>(), now);
		if (changes.Count == 0)
			return;

		// Element changes may be empty when only text changed.
		List<long> elements = ToTimestamps(activity.ElementChanges ?? Array.Empty<double>(), now);
		// Every stored mutation at or after the oldest reported age is replaced by the report,
		// since the report covers that whole span; older entries are kept.
		long since = changes.Min();
		// Element changes are replaced from the earlier of the two oldest ages, so an element list
		// emptied by a text-only report still clears the span it covers.
		long elementsSince = elements.Count == 0 ? since : Math.Min(since, elements.Min());

		Replace(_domMutations, changes, since);
		Replace(_domElementMutations, elements, elementsSince);
		// The newest reported change becomes the last mutation time.
		Interlocked.Exchange(ref _lastDomMutationTimestamp, changes.Max());
		_domActivityKnown = true;
	}

	private List<long> ToTimestamps(double[] millisecondsAgo, long now)
	{
		List<long> result = new(Math.Min(millisecondsAgo.Length, DomMutationsKept));

		foreach (double ago in millisecondsAgo)
		{
			// At most DomMutationsKept ages are read; the rest of a longer report is ignored.
			if (result.Count == DomMutationsKept)
				break;

			// a missing or negative age is not a mutation
			if (double.IsNaN(ago) || ago < 0)
				continue;

			// An age is turned into a timestamp in the provider's ticks; with a frequency of
			// 10,000,000, an age of 250 ms lands 2,500,000 ticks before now.
			result.Add(now - (long)(ago / 1000.0 * _timeProvider.TimestampFrequency));
		}

		return result;
	}

	private static void Replace(List<long> known, List<long> reported, long since)
	{
		lock (known)
		{
			// Kept sorted and capped at DomMutationsKept, dropping the oldest entries.
			known.RemoveAll(t => t >= since);
			known.AddRange(reported);
			known.Sort();
			if (known.Count > DomMutationsKept)
				known.RemoveRange(0, known.Count - DomMutationsKept);
		}
	}

	private bool ElementsChangedBetween(long after, long until)
	{
		lock (_domElementMutations)
		{
			foreach (long t in _domElementMutations)
				if (t > after && t <= until)
					return true;
		}

		return false;
	}

	internal bool HasSettled()
	{
		var now = _timeProvider.GetTimestamp();

		DemoteAnsweredIdleCalls(now);
		SettlePendingVerdicts(now);

		var quiet = _timeProvider.GetElapsedTime(Interlocked.Read(ref _lastEssentialTimestamp), now);

		// The network counts as quiet only after the document finished, no essential request is
		// open and the quiet period has passed since the last essential activity.
		if (_documentFinished && _essentialInflight.IsEmpty && quiet >= _minQuiet)
		{
			if (!_networkQuiet)
			{
				_networkQuiet = true;
				_networkQuietTimestamp = now;
			}

			// Without DOM evidence the DOM counts as quiet for DomQuietBound; a network that has been
			// quiet for DomQuietBound settles whatever the DOM is doing.
			var domQuiet = _domActivityKnown
				? _timeProvider.GetElapsedTime(Interlocked.Read(ref _lastDomMutationTimestamp), now)
				: DomQuietBound;

			// Settling needs either a DOM quiet for the quiet period, or a network quiet for
			// DomQuietBound; with no DOM evidence the DOM is taken as quiet for DomQuietBound, so
			// with a quiet period of at most one second it settles at once.
			if (domQuiet >= _minQuiet || _timeProvider.GetElapsedTime(_networkQuietTimestamp, now) >= DomQuietBound)
				return true;
		}
		else
			_networkQuiet = false;

		// Before the document finishes the ceiling is enforced only while WaitAsync runs.
		if (!_documentFinished && !_waiting)
			return false;

		var spent = _timeProvider.GetElapsedTime(Interlocked.Read(ref _startTimestamp), now);

		if (spent < _maxTotal)
			return false;

		// The ceiling reports settled, so callers must read HitCeiling to tell a timeout from a
		// real settle.
		HitCeiling = true;

		UnfinishedRequests = _essentialInflight.Keys
			.Select(id => _requests.TryGetValue(id, out var record) ? record : null)
			.Where(record => record is not null)
			.Select(record => new UnfinishedRequest(record!.Url, record.ResourceType, _timeProvider.GetElapsedTime(record.StartTimestamp, now)))
			.ToList();

		if (UnfinishedRequests.Count > 0)
			_logger?.Debug("{Url} reached the render ceiling with {Count} request(s) still open: {Requests}",
				_navigationUrl, UnfinishedRequests.Count,
				string.Join(", ", UnfinishedRequests.Select(r => $"{r.ResourceType} {r.Url} ({(int)r.Age.TotalMilliseconds} ms)")));
		else
			_logger?.Debug("{Url} reached the render ceiling with no request open; the document {DocumentState}, the last essential request ended {QuietMs} ms ago",
				_navigationUrl, _documentFinished ? "finished" : "was never seen to finish", (int)quiet.TotalMilliseconds);

		return true;
	}

	/// <summary>
	/// An answered API call that has received nothing for <see cref="AnsweredIdle"/> stops holding
	/// the wait and is treated as ended at its last progress.
	/// </summary>
	private void DemoteAnsweredIdleCalls(long now)
	{
		foreach (var (id, answeredAt) in _answeredProgress)
		{
			if (!_requests.TryGetValue(id, out var record) ||
			    _timeProvider.GetElapsedTime(answeredAt, now) < AnsweredIdle ||
			    !_answeredProgress.TryRemove(new KeyValuePair<string, long>(id, answeredAt)))
				continue;

			// This hook runs between claiming the progress entry and updating the record, so a
			// race with the request ending can be staged at that exact point.
			Interlocked.Exchange(ref AfterNextStampClaim, null)?.Invoke();

			// The compare-and-swap on the record makes the demotion happen once even if the
			// request ends at the same moment; clearing CallKey stops OnRequestEnded from
			// recording the call a second time.
			if (record.CallKey is not null && _requests.TryUpdate(id, record with { CallKey = null, EndpointKey = null }, record))
			{
				_essentialInflight.TryRemove(id, out _);
				Interlocked.Increment(ref _calls.GetOrAdd(record.CallKey, _ => new CallHistory()).Ended);
				// The verdict window starts at the last progress, not at the time of demotion.
				_verdictsPending.Enqueue((record.CallKey, answeredAt));
				_apiCalls.Add((record.EndpointKey, record.StartTimestamp, answeredAt));
			}
		}
	}

	/// <summary>
	/// Reaches a verdict on each completed API call once an element change followed it or the
	/// window after it has passed, stopping at the first call that is not yet decided.
	/// </summary>
	private void SettlePendingVerdicts(long now)
	{
		// The window is one tick longer than the quiet period because verdicts are only checked on
		// ticks; with a 500 ms quiet and 100 ms tick a call waits 600 ms for an element change
		// before it is judged unproductive.
		TimeSpan waitFor = _minQuiet + Tick; // a response's settle is checked at each tick
		long followingWindow = (long)(waitFor.TotalSeconds * _timeProvider.TimestampFrequency);

		// Verdicts are taken in queue order and stop at the first undecided call, so a later call
		// is never judged before an earlier one.
		while (_verdictsPending.TryPeek(out var pending))
		{
			var age = _timeProvider.GetElapsedTime(pending.EndedAt, now);
			// Only element changes count: a text-only change after a response does not make the
			// call productive.
			bool changed = _domActivityKnown && ElementsChangedBetween(pending.EndedAt, pending.EndedAt + followingWindow);
			if (!changed && age < waitFor)
				break; // not enough of a quiet period has had opportunity to elapse

			if (_calls.TryGetValue(pending.CallKey, out var history))
			{
				if (changed)
					history.Productive = true;
				Interlocked.Increment(ref history.Verdicts);
			}

			_verdictsPending.TryDequeue(out _);
		}
	}

	/// <summary>
	/// Reports the API calls this navigation made so the next one knows which to expect, and whether they could be followed to a finish.
	/// </summary>
	private void ReportToLedger()
	{
		if (_ledger is null)
			return;

		foreach (var (endpointKey, startedAt, endedAt) in _apiCalls)
			if (endedAt is { } done)
				_ledger.RecordCompleted(endpointKey, _timeProvider.GetElapsedTime(startedAt, done));

		if (!HitCeiling)
			return;

		foreach (var requestId in _essentialInflight.Keys)
			if (_requests.TryGetValue(requestId, out var record) && record.EndpointKey is not null)
				_ledger.RecordOpenAtCeiling(record.EndpointKey);
	}

	/// <summary>
	/// Asks the DOM for the age of its newest mutation, without letting a frame that will not answer
	/// hold the load open.
	/// </summary>
	private async Task ProbeDomActivityAsync(CancellationToken ct)
	{
		// A probe that timed out is reused on the next tick rather than started again, so at most
		// one evaluation is in flight.
		var attempt = _probeInFlight ??= StartProbe(ct);
		var remaining = _maxTotal - _timeProvider.GetElapsedTime(Interlocked.Read(ref _startTimestamp));
		// The probe wait is cut to what is left before the ceiling, down to zero, so a frame that
		// will not answer cannot carry the wait past it.
		var timeout = remaining < ProbeTimeout
			? (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero)
			: ProbeTimeout;

		try
		{
			DomActivity activity = await attempt.WaitAsync(timeout, _timeProvider, ct).ConfigureAwait(false);

			_probeInFlight = null;
			ReportDomActivity(activity);
		}
		catch (TimeoutException)
		{
			// The probe stays in flight; a later tick waits on it again.
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception)
		{
			// A failed probe is dropped so the next tick starts a fresh one.
			_probeInFlight = null;
		}
	}

	private Task<DomActivity> StartProbe(CancellationToken ct)
	{
		try
		{
			// A probe that throws synchronously is turned into a faulted task, so it takes the
			// same path as an asynchronous failure.
			return _domActivityProbe(ct);
		}
		catch (Exception ex)
		{
			return Task.FromException<DomActivity>(ex);
		}
	}

	/// <summary>
	/// Asks the page's injected observer for its recent mutation ages. Ignoring <paramref name="ct"/>
	/// for the evaluation itself is deliberate: cancellation means "stop waiting here"; the expression
	/// remains owned and observed by <see cref="ProbeDomActivityAsync"/>.
	/// </summary>
	private Task<DomActivity> ProbePageDomActivityAsync(CancellationToken ct)
		=> _page.EvaluateExpressionAsync<DomActivity>("window.__sbDomActivity ? window.__sbDomActivity() : null").WaitAsyncObservingAbandoned(ct);

	private static bool IsBlob(ReadOnlySpan<char> url)
		=> !url.IsEmpty &&
		   (url.StartsWith("blob:".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
		    url.StartsWith("data:".AsSpan(), StringComparison.OrdinalIgnoreCase));

	// A request of unknown type is taken for an image when its URL names an image format.
	private static string ResourceTypeName(ResourceType rt, string url)
	{
		if (rt != ResourceType.Unknown)
			return rt.ToString();

		bool looksLikeImage = url.Contains(".webp", StringComparison.OrdinalIgnoreCase)
			|| url.Contains(".png", StringComparison.OrdinalIgnoreCase)
			|| url.Contains(".jpg", StringComparison.OrdinalIgnoreCase)
			|| url.Contains(".svg", StringComparison.OrdinalIgnoreCase)
			|| url.Contains(".gif", StringComparison.OrdinalIgnoreCase);

		return looksLikeImage ? "Image" : rt.ToString();
	}

	/// <summary>
	/// Documents are always essential; stylesheets, scripts and fonts when from the main frame;
	/// images only when images are essential; API calls from the main frame that can finish;
	/// other requests from the main frame when same-origin.
	/// </summary>
	private bool IsEssential(IRequest? pageRequest, string resourceType, string url, string? callKey, IDictionary<string, string>? headers)
	{
		bool FromMainFrame() => pageRequest is null || IsMainFrame(pageRequest);

		switch (resourceType)
		{
			case "Document":
				return true;

			case "StyleSheet":
			case "Script":
			case "Font":
				return FromMainFrame();

			case "ImageSet":
			case "Image":
			case "Img":
				return _imagesEssential && FromMainFrame();

			case "Fetch":
			case "Xhr":
				return FromMainFrame() && IsEssentialApiCall(url, callKey, headers);

			case "Other":
				return FromMainFrame() && IsSameOriginAsSpan(url.AsSpan(), _origin.AsSpan());

			default:
				return false;
		}
	}

	/// <summary>
	/// An API call holds the wait unless it is a real-time transport, accepts an event stream,
	/// belongs to a call site that has ended enough times with only unproductive verdicts, or
	/// goes to an endpoint the ledger knows never completes.
	/// </summary>
	private bool IsEssentialApiCall(string url, string? callKey, IDictionary<string, string>? headers)
	{
		if (MatchesRealTimeTransport(url) || AcceptsEventStream(headers))
			return false; // a call accepting an event stream is requesting a stream whatever its path names, and can never complete

		// A call site is demoted only after EndsBeforePoll ends, at least one verdict and no
		// productive verdict; one productive verdict keeps it essential.
		if (_calls.TryGetValue(callKey!, out var history)
			&& Volatile.Read(ref history.Ended) >= EndsBeforePoll         // a couple of chances
			&& Volatile.Read(ref history.Verdicts) > 0                    // and a verdict to show for them,
			&& !history.Productive)                                       // none of which changed the DOM.
			return false;

		// what earlier navigations learned about this endpoint
		if (_ledger is not null && _ledger.IsKnownNeverToComplete(RenderWaitLedger.EndpointKey(url)))
			return false;

		return true;
	}

	private bool IsMainFrame(IRequest req)
	{
		var frame = req.Frame;

		if (frame is null)
			return false; // no frame; treat as subresource

		if (_mainFrameId is null)
			_mainFrameId = _page.MainFrame?.Id;

		// Without a known main frame id every request that has a frame counts as main frame.
		return _mainFrameId is null || string.Equals(frame.Id, _mainFrameId, StringComparison.Ordinal);
	}

	private static readonly string[] RealTimeTransportSignatures =
	[
		"/socket.io/", "/engine.io/", "transport=polling", "transport=longpolling", "transport=serversentevents",
		"/sockjs/", "/xhr_streaming", "/xhr_send", "/eventsource", "/longpoll", "/connection/http_stream", "/connection/sse", "/.well-known/mercure"
	];

	private static bool MatchesRealTimeTransport(string url)
	{
		foreach (string signature in RealTimeTransportSignatures)
			if (url.Contains(signature, StringComparison.OrdinalIgnoreCase))
				return true;

		return false;
	}

	private static bool AcceptsEventStream(IDictionary<string, string>? headers)
	{
		if (headers is null)
			return false;

		foreach (var header in headers)
			if (string.Equals(header.Key, "accept", StringComparison.OrdinalIgnoreCase))
				return header.Value?.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase) is true;

		return false;
	}

	private static bool IsStreamingResponse(IDictionary<string, string>? headers)
	{
		if (headers is null)
			return false;

		foreach (var header in headers)
		{
			if (!string.Equals(header.Key, "content-type", StringComparison.OrdinalIgnoreCase))
				continue;

			string value = header.Value;
			return value is not null &&
			       (value.StartsWith("text/event-stream", StringComparison.OrdinalIgnoreCase) ||
			        value.StartsWith("multipart/x-mixed-replace", StringComparison.OrdinalIgnoreCase));
		}

		return false;
	}

	// A URL's identity for the purposes of endpoint timing: the resource, not the cache-buster
	// appended for it. Cache-buster parameters are dropped, and values that look like a timestamp
	// or a digest are replaced by a wildcard; everything else in the query stays part of the key.
	internal static string CallKey(string? method, string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
			return (method ?? "GET") + " " + url;

		string query = uri.Query;
		List<string> identity = new();

		// Query parameters keep their order, so the same parameters in another order give another
		// key.
		if (query.Length > 1)
			foreach (string pair in query[1..].ToString().Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int equals = pair.IndexOf('=');
				string parameter = equals < 0 ? pair : pair[..equals];

				if (CacheBusterParameters.Contains(parameter))
					continue;

				identity.Add(equals >= 0 && IsVolatileValue(pair.AsSpan(equals + 1))
					? parameter + "=*"
					: pair);
			}

		return $"{(method ?? "GET").ToUpperInvariant()} {uri.Host.ToLowerInvariant()}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}{uri.AbsolutePath}{(identity.Count == 0 ? "" : "?" + string.Join('&', identity))}";
	}

	/// <summary>A millisecond timestamp, or a digest — the values a cache-buster carries.</summary>
	private static bool IsVolatileValue(ReadOnlySpan<char> value)
	{
		// Values shorter than eight characters are never treated as volatile.
		if (value.Length < 8)
			return false;

		int digitRun = 0;
		var allHex = true;
		foreach (char ch in value)
		{
			digitRun = char.IsAsciiDigit(ch) ? digitRun + 1 : 0;
			if (digitRun >= 8) return true;     // a run of digits — a timestamp
			// Hyphens and underscores are allowed inside a digest, so a value of hex digits and
			// dashes of eight or more characters counts as volatile.
			if (!char.IsAsciiHexDigit(ch) && ch is not ('-' or '_')) allHex = false;
		}

		return allHex;
	}

	// The origin as scheme://host[:port], e.g. https://example.com
	private static string? GetOriginAsSpan(ReadOnlySpan<char> url)
	{
		if (url.IsEmpty)
			return null;

		int schemeIdx = url.IndexOf("://".AsSpan(), StringComparison.Ordinal);
		if (schemeIdx < 0)
			return null;

		int hostStart = schemeIdx + 3;
		if (hostStart >= url.Length)
			return null;

		var hostAndRest = url[hostStart..];
		int slash = hostAndRest.IndexOf('/');
		var host = slash >= 0 ? hostAndRest[..slash] : hostAndRest;

		// Any user info or port is kept as part of the host.
		return host.IsEmpty ? null : string.Concat(url[..schemeIdx], "://".AsSpan(), host);
	}

	private static bool IsSameOriginAsSpan(ReadOnlySpan<char> url, ReadOnlySpan<char> origin)
	{
		if (url.IsEmpty || origin.IsEmpty)
			return false;

		int schemeIdx = url.IndexOf("://".AsSpan(), StringComparison.Ordinal);
		if (schemeIdx < 0)
			return false;

		int hostStart = schemeIdx + 3;
		if (hostStart >= url.Length)
			return false;

		var hostAndRest = url[hostStart..];
		int slash = hostAndRest.IndexOf('/');
		var host = slash >= 0 ? hostAndRest[..slash] : hostAndRest;

		var scheme = url[..schemeIdx];
		int expectedLength = scheme.Length + 3 + host.Length;

		// The length is checked first so the slices below cannot run past the origin.
		if (origin.Length != expectedLength)
			return false;

		return origin[..scheme.Length].Equals(scheme, StringComparison.OrdinalIgnoreCase) &&
		       origin.Slice(scheme.Length, 3).Equals("://".AsSpan(), StringComparison.Ordinal) &&
		       origin[(scheme.Length + 3)..].Equals(host, StringComparison.OrdinalIgnoreCase);
	}

	public ValueTask DisposeAsync()
	{
		if (_onReq is not null) _page.Request -= _onReq;
		if (_onResp is not null) _page.Response -= _onResp;
		if (_onFinished is not null) _page.RequestFinished -= _onFinished;
		if (_onFailed is not null) _page.RequestFailed -= _onFailed;
		if (_onDataReceived is not null && _page.Client is { } session) session.NetworkDataReceived -= _onDataReceived;
		if (_onWorkerCreated is not null) _page.WorkerCreated -= _onWorkerCreated;

		// Worker handlers are removed under the same lock that adds them.
		lock (_workers)
		{
			foreach (var worker in _workers)
			{
				worker.Client.MessageReceived -= worker.OnMessage;
				worker.Client.NetworkDataReceived -= worker.OnData;
			}

			_workers.Clear();
		}

		return ValueTask.CompletedTask;
	}

	/// <summary>Ages in milliseconds of the page's recent DOM changes, and of those that touched elements.</summary>
	public sealed record DomActivity(double[]? Changes, double[]? ElementChanges);

	private sealed record WatchedWorker(ICDPSession Client, EventHandler<MessageEventArgs> OnMessage, EventHandler<NetworkDataReceivedEventArgs> OnData);

	private sealed record RequestRecord(
		bool Essential,
	  long StartTimestamp,
	  string ResourceType,
	  string Url,
	  string? CallKey,
	  string? EndpointKey);

	private sealed class CallHistory
	{
		public int Ended;
		public int Verdicts;
		public volatile bool Productive;
	}
}
