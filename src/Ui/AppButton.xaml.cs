/*
 * Three button kinds; Normal is zero, so it is the default kind.
 */
namespace BrareTec.Ui;

public enum ButtonKind
{
    Normal,
    Primary,
    Danger
}
