/*
 * Keeps an ordered list of review items, lets callers replace one by its id through an edit, and
 * turns the list into scan items only once every item reports itself importable.
 */
namespace SpellBookCapture.Core.Import;

public sealed class ReviewSession
{
    private readonly List<ReviewSessionItem> items = [];

    public ReviewSession(IEnumerable<ReviewSessionItem> items)
    {
        this.items.AddRange(items);
    }

    public IReadOnlyList<ReviewSessionItem> Items => items;

    /// <summary>
    /// The count check is needed because All is true on an empty list, so an empty session reports
    /// false.
    /// </summary>
    public bool CanImport => items.Count > 0 && items.All(item => item.IsImportable);

    public void EditItem(string itemId, ReviewItemEdit edit)
    {
        // With duplicate ids, only the first match is edited.
        var index = items.FindIndex(item => item.ItemId == itemId);
        if (index < 0)
        {
            throw new ReviewSessionException($"Review item {itemId} was not found.");
        }

        // The result of Apply is written back at the same index, so item order is kept.
        items[index] = items[index].Apply(edit);
    }

    public IReadOnlyList<ReviewScanItem> BuildImportItems()
    {
        // An empty session passes this check and yields an empty array, unlike CanImport.
        var notReady = items.FirstOrDefault(item => !item.IsImportable);
        if (notReady is not null)
        {
            throw new ReviewSessionException($"Review item {notReady.ItemId} is not ready to import.");
        }

        return items.Select(item => item.ToScanItem()).ToArray();
    }
}

public sealed class ReviewSessionException : Exception
{
    public ReviewSessionException(string message)
        : base(message)
    {
    }
}

public sealed class OAuthSignInException : Exception
{
    public OAuthSignInException(string message)
        : base(message)
    {
    }
}
