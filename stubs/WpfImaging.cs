/*
 * Stand-in for the few WPF imaging members SmartFastCopyService.InspectQuality calls, so the
 * services compile into the Linux test build, where WPF does not exist. It is not part of the
 * app, which uses real WPF. Create always throws, as an undecodable image would; InspectQuality
 * catches that, so an image's resolution reads as unknown in the tests.
 */
namespace System.Windows.Media.Imaging;

public enum BitmapCreateOptions { None, DelayCreation }

public enum BitmapCacheOption { Default, None }

public abstract class BitmapFrame
{
    public abstract int PixelWidth { get; }
    public abstract int PixelHeight { get; }
}

public abstract class BitmapDecoder
{
    public abstract IReadOnlyList<BitmapFrame> Frames { get; }

    public static BitmapDecoder Create(System.IO.Stream stream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        => throw new NotSupportedException("WPF image decoding is not available in the test build.");
}
