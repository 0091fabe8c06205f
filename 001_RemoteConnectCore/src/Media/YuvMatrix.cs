/*
 * Chooses the BT.601 or BT.709 matrix for YUV colour conversion.
 */
namespace RemoteConnect.Core.Media;

public enum YuvMatrix { Bt601, Bt709 }
