using System.Collections.Generic;
using System.Net;

namespace DorveRia.Core.Link;

/// <summary>One car that answered to our own discovery.</summary>
public sealed record FoundCar(string Id, string Name, IPEndPoint Address);

/// <summary>What a search found, with how many requests went out and how many were refused.</summary>
public sealed record SearchResult(IReadOnlyList<FoundCar> Cars, int Sent, int Refused, string? LastError);
