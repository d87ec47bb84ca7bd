/*
 * Sections of the project panel, with numeric values spaced apart; ModulesNotFound (1000) has the
 * largest value.
 */
using System.Windows;

namespace TalnoLor;

internal enum ProjectPanelSection
{
    Hierarchy = 20,
    IncludeDirectories = 25,
    TestFiles = 40,
    SupportedFiles = 45,
    NotInActiveDesign = 50,
    LibraryOnly = 60,
    MissingFiles = 70,
    IpComponents = 80,
    ModulesNotFound = 1000
}
