namespace Dalrotix.Core.Api.Data.Responses;

/// <summary>
/// The body of a webhook notification: its values in the order WebHookSender hands them on,
/// serialized as Item1, Item2, ... so every event parses the same way.
/// </summary>
public sealed record WebHookNotificationRequestData<T1>(T1 Item1);

public sealed record WebHookNotificationRequestData<T1, T2, T3, T4, T5>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5);
