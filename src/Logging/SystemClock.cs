using System;

namespace TalnoLor.Logging;

/// <summary>The clock of the machine, in local time with its offset.</summary>
internal sealed class SystemClock : IAppClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
