/*
 * Declares card lookup in two ways: by a nullable set code plus collector number, finish and
 * language, or by a name query and finish. Both return candidate lists.
 */
namespace SpellBookCapture.Core.Recognizer;

public interface ICardResolver
{
    Task<IReadOnlyList<Candidate>> ResolveSetCollectorAsync(
        string? setCode,
        string collectorNumber,
        ScanFinish finish,
        string language,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Candidate>> SearchByNameAsync(
        string query,
        ScanFinish finish,
        CancellationToken cancellationToken = default);
}
