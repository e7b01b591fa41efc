/*
 * Describes the main window with fixed answers: a zero handle, a constant title, and always
 * visible.
 */
namespace EvvoNia.Windows;

// La ventana principal: sin handle real y siempre visible.
public sealed class Window
{
    internal Window() { }
    public nint Handle => nint.Zero;
    public string Text => "EvvoNia";
    public bool Visible => true;
}
