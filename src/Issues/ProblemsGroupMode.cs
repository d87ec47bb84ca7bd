/*
 * Ways the Problems list can group its entries; None means the entries are not grouped.
 */
using System.Windows;

namespace TalnoLor;

internal enum ProblemsGroupMode
{
    None,
    File,
    Severity,
    RuleId,
    Module
}
