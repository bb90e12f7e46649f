using System.Threading;
using System.Threading.Tasks;

namespace JalnoLia.Core.Dynamic;

public interface IProfileSelector
{
    /// <summary>
    /// Cancellation is optional; the token defaults to none when omitted.
    /// </summary>
    Task<ProfileSelection> SelectAsync(
        ProfileSelectionContext context,
        CancellationToken ct = default);
}
