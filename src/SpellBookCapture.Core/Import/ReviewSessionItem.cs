/*
 * Models one card in a review session: NeedsManualReview creates a placeholder, Apply takes a
 * reviewer's edit, and ToScanItem converts the result only once IsImportable holds. Each step
 * returns a new record instead of mutating this one.
 */
namespace SpellBookCapture.Core.Import;

public sealed record ReviewSessionItem(
    string ItemId,
    string SourcePath,
    string OriginalName,
    string? ScryfallId,
    string Name,
    string? SetCode,
    string? CollectorNumber,
    string Finish,
    int Count,
    double Confidence,
    string AddedBy,
    string FrameRef,
    bool NeedsReview)
{
    /// <summary>
    /// Every check must pass. Whitespace-only ids, names or set codes count as missing, and a NaN
    /// confidence fails the range pattern.
    /// </summary>
    public bool IsImportable =>
        !NeedsReview &&
        !string.IsNullOrWhiteSpace(ScryfallId) &&
        !string.IsNullOrWhiteSpace(Name) &&
        !string.IsNullOrWhiteSpace(SetCode) &&
        Count > 0 &&
        Confidence is >= 0 and <= 1;

    public static ReviewSessionItem NeedsManualReview(
        string itemId,
        string sourcePath,
        string originalName,
        string addedBy,
        string defaultFinish)
    {
        // The placeholder is never importable, because NeedsReview is true and ScryfallId and
        // SetCode are null. For example, originalName "scan01.jpg" gives Name "scan01", Count 1
        // and Confidence 0, with FrameRef set to sourcePath.
        return new ReviewSessionItem(
            itemId,
            sourcePath,
            originalName,
            null,
            Path.GetFileNameWithoutExtension(originalName),
            null,
            "",
            defaultFinish,
            1,
            0,
            addedBy,
            sourcePath,
            true);
    }

    public ReviewSessionItem Apply(ReviewItemEdit edit)
    {
        // NeedsReview is cleared without checking the edit, so Count 0 or a blank ScryfallId still
        // leaves IsImportable false. ItemId, SourcePath, OriginalName, AddedBy and FrameRef are
        // kept.
        return this with
        {
            ScryfallId = edit.ScryfallId,
            Name = edit.Name,
            SetCode = edit.SetCode,
            CollectorNumber = edit.CollectorNumber,
            Finish = edit.Finish,
            Count = edit.Count,
            Confidence = edit.Confidence,
            NeedsReview = false
        };
    }

    public ReviewScanItem ToScanItem()
    {
        if (!IsImportable)
        {
            throw new ReviewSessionException($"Review item {ItemId} is not ready to import.");
        }

        // The null-forgiving operators rely on IsImportable having already rejected a null or
        // blank ScryfallId and SetCode.
        return new ReviewScanItem(
            ItemId,
            ScryfallId!,
            Name,
            SetCode!,
            CollectorNumber,
            Finish,
            Count,
            Confidence,
            AddedBy,
            FrameRef);
    }
}
