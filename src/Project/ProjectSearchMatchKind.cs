/*
 * A flags set of the kinds a project search matched. Both (3) covers Module and Instance but not
 * FileName (4).
 */
using System;

namespace TalnoLor;

[Flags]
internal enum ProjectSearchMatchKind
{
    None = 0,
    Module = 1,
    Instance = 2,
    FileName = 4,
    Both = Module | Instance
}
