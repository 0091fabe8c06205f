/*
 * Windows modifier keys as single bits, so Control with Alt is 6.
 */
namespace RemoteConnect.Core.Input;

[Flags]
public enum WindowsModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,   // Option
    Windows = 8, // Command
}
