/*
 * Declares seven scan categories as an int-backed enum numbered from zero.
 */
namespace FenvaRen;

public enum ScanKind
{
    /// <summary>
    /// Value 0, so default(ScanKind) and any unset field read as Arrival.
    /// </summary>
    Arrival,
    Departure,
    Return,
    Repeat,
    Unknown,
    Stopped,
    Presence
}
