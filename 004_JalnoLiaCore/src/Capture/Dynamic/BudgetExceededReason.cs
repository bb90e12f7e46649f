/*
 * Four budget-failure reasons with no neutral member, so the default value 0 is TooManyProviders.
 */
namespace JalnoLia.Core.Capture.Dynamic;

public enum BudgetExceededReason
{
    TooManyProviders,
    EventRateProjectionTooHigh,
    GlobalEventRateProjectionTooHigh,
    BufferEstimateTooHigh
}
