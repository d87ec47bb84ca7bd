/*
 * Supplies the current time as a DateTimeOffset, keeping clock access behind an interface.
 */
using System;

namespace TalnoLor.Logging;

internal interface IAppClock
{
    DateTimeOffset Now { get; }
}
