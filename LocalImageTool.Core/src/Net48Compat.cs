#if NETFRAMEWORK
namespace System;

/// <summary>
/// The part of .NET's DateOnly that the daily usage count needs, for .NET Framework.
/// </summary>
public readonly record struct DateOnly(int Year, int Month, int Day)
{
    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime.Year, dateTime.Month, dateTime.Day);
}
#endif
