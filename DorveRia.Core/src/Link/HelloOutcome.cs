/*
 * Holds the result of a hello attempt, an optional link, and a detail string.
 */
namespace DorveRia.Core.Link;

public sealed record HelloOutcome(HelloResult Result, CarLink? Link, string Detail);
