namespace DorveRia.Core.Link;

/// <summary>
/// What this computer calls itself: words for the people, and one for the
/// machine. The id is generated where a user is made and kept; it must not
/// change, because a saved reach is found by it.
/// </summary>
public sealed record Me(string ComputerName, string ComputerId, byte System);
