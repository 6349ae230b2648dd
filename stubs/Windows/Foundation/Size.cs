// Stand-in for Windows.Foundation.Size (Windows Runtime): a width and height.
namespace Windows.Foundation;

public readonly struct Size(double width, double height)
{
    public double Width { get; } = width;

    public double Height { get; } = height;
}
