namespace DorveRia.Core.Link;

/// <summary>
/// How a Hello went.
/// </summary>
public enum HelloResult { Accepted, Busy, Refused, OldVersion, NoAnswer, GaveUp, Dead }
