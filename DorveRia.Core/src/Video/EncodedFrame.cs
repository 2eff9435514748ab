namespace DorveRia.Core.Video;

/// <summary>One encoded video sample, framed in Annex B for the wire.</summary>
public sealed record EncodedFrame(byte[] AnnexB, bool Key, bool Config, ulong Micros);
