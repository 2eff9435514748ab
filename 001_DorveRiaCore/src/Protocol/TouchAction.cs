namespace DorveRia.Core.Protocol;

/// <summary>What happened with one finger.</summary>
public enum TouchAction : byte { Down, Up, Move, Cancel }
