using System.Windows;

namespace IxmeTia;

// SCAFFOLD
internal static class WindowShadowHelper
{
    public static void Enable(Window window) => throw new NotImplementedException();
}
