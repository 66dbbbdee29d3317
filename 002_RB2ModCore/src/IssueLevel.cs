/*
 * Three severity levels whose values rise with severity, so comparing the numbers orders them.
 */
namespace RB2ModCore;

public enum IssueLevel
{
    Note = 0,
    Warning = 1,
    Error = 2,
}
