/*
 * Declares an image loader whose TryLoad returns an ImageSharp Rgba32 image or null.
 */
namespace SpellBookCapture.Core.Recognizer;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

public interface IImageSource
{
    Image<Rgba32>? TryLoad(string path);
}
