using System.Windows;

namespace ZenlaRen.CustomControls.CustomWindow
{
    /// <summary>
    /// Base window of the updater's windows.
    /// </summary>
    public class CustomWindow : Window
    {
    }
}
