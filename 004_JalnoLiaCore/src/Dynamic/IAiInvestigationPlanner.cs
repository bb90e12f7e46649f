/*
 * Asynchronous planner that turns an InvestigationPlanRequest into the InvestigationPlan for the
 * next round, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JalnoLia.Core.Dynamic;

public interface IAiInvestigationPlanner
{
    Task<InvestigationPlan> PlanNextRoundAsync(
        InvestigationPlanRequest request,
        CancellationToken ct = default);
}
