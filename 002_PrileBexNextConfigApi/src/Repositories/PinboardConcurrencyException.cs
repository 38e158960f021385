namespace PrileBex.Next.ConfigApi.Repositories;

/// <summary>
/// Used when an optimistic pinboard update sees that the source re-read changed after
/// validation and snapshot generation had started.
/// </summary>
public sealed class PinboardConcurrencyException(string message) : Exception(message);
