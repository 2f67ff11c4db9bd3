namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>Severity of an entry in the diagnostics log collector, lowest first.</summary>
public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
