/*
 * One decoded picture, as the viewer shows it: top-down BGRA rows of Stride bytes.
 */
namespace RemoteConnect.Windows.Viewer;

internal sealed record DecodedFrame(int Width, int Height, int Stride, byte[] Bgra);
