using System.Windows;

namespace IxmeTia;

// SCAFFOLD
internal static class WindowActivation
{
    public static void BringIntoView(Window window) => throw new NotImplementedException();
}
