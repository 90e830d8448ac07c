namespace Garvora.Delivery.Models;

public sealed record LatLng(double Lat, double Lng);

public enum MapStopKind { Courier, Destination, School }

/// <summary>A marker of a delivery map: id, place, kind, the text beside it, its tooltip, and
/// whether it is drawn highlighted.</summary>
public sealed record MapStop(string Id, LatLng At, MapStopKind Kind, string? Label, string? Tip, bool Highlighted);
