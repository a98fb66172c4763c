using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sordle.Core.Models;

namespace Sordle.Core.Sources;

/// <summary>
/// Persistence contract for the title-level cross-link table. Kept as an
/// interface here so the Core library doesn't depend on a storage project,
/// and so reader implementations can be unit-tested with a stub store.
/// </summary>
/// <remarks>
/// Reads and deletes are keyed by MangaDex id, which acts as the title
/// identity.
/// </remarks>
public interface ISourceLinkStore
{
    /// <summary>
    /// Returns every stored link for the title, keyed by its MangaDex id, since that id is the
    /// title identity.
    /// </summary>
    Task<IReadOnlyList<SourceLink>> GetLinksAsync(
        string mangaDexId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert or update in one call, so callers need not check whether a link already exists.
    /// </summary>
    Task UpsertAsync(SourceLink link, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes only the one link for this source; links to other sources for the same title stay.
    /// </summary>
    Task DeleteAsync(
        string mangaDexId,
        string sourceKey,
        CancellationToken cancellationToken = default);
}
