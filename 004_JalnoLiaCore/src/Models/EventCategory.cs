/*
 * Categories are explicitly numbered 1 to 4, so default(EventCategory), which is 0, matches no
 * named member.
 */
namespace JalnoLia.Core.Models;

public enum EventCategory
{
    Kernel = 1,
    UserMode = 2,
    Security = 3,
    Application = 4
}
