using Avalonia.Media.Imaging;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// One image for the form editor's photo picker — its absolute path plus a decoded downscale for the strip.
/// On a decode failure the thumbnail is left empty and the strip just shows a blank.
/// </summary>
public sealed class ImageThumbViewModel
{
    public string AbsolutePath { get; }
    public Bitmap? Thumbnail { get; }

    public ImageThumbViewModel(string absolutePath)
    {
        AbsolutePath = absolutePath;
        // Any failure to open or decode the file leaves Thumbnail null, so one bad image doesn't
        // stop the picker from loading.
        try
        {
            using var stream = File.OpenRead(absolutePath);
            Thumbnail = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            Thumbnail = null;
        }
    }
}
