using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SpellBookCapture.Core.Recognizer;

public interface IRecognizer
{
    Task<RecognitionResult> RecognizeAsync(RecognitionRequest request, CancellationToken cancellationToken = default);
}

public sealed record RecognitionRequest(string ImagePath);

/// <summary>Candidates best first; an empty list means nothing was recognised.</summary>
public sealed record RecognitionResult(IReadOnlyList<Candidate> Candidates)
{
    public static readonly RecognitionResult Empty = new(Array.Empty<Candidate>());
}

/// <summary>Loads an image file with ImageSharp; a missing or undecodable file gives null.</summary>
public sealed class FileImageSource : IImageSource
{
    public Image<Rgba32>? TryLoad(string path)
    {
        try
        {
            return Image.Load<Rgba32>(path);
        }
        catch
        {
            return null;
        }
    }
}
