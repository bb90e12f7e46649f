using System.Threading;
using System.Threading.Tasks;

namespace JalnoLia.Core.Dynamic;

public interface IAiCompletionClient
{
    /// <summary>
    /// The token lets a caller cancel a pending completion; it defaults to none.
    /// </summary>
    Task<AiCompletionResult> CompleteAsync(AiCompletionRequest request, CancellationToken ct = default);
}
