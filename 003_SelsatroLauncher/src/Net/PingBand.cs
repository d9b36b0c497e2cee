namespace Selsatro.Launcher.Net;

/// <summary>
/// How a measured connect time reads. <c>None</c> is the absence of a measurement,
/// not a band.
/// </summary>
public enum PingBand { Good, Okay, Bad, None }
