using DorveRia.Core.App;
using DorveRia.Core.Input;
using DorveRia.Core.Link;
using DorveRia.Core.Protocol;
using DorveRia.Core.Video;

namespace DorveRia.Core;

/// <summary>
/// Where the computer is in finding a car and mirroring to it.
/// </summary>
public enum MirrorState { Off, Searching, Connecting, NeedCode, Busy, Showing, Problem, Paused = Off, Reconnecting = Connecting, AwaitingCode = NeedCode, AskedForCode = NeedCode, Failed = Problem }
