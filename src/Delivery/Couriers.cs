namespace BrareTec.Delivery;

/// <summary>Why the couriers could not be read.</summary>
public enum CouriersFailure { Unknown, Request, Denied }
