using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace VpnKnapp.Infrastructure;

/// <summary>Ger fönstret samma ritade ikon som meddelandefältet, så att aktivitetsfältet visar den.</summary>
public static class TaskbarIcon
{
    public static void Apply(Window window)
    {
        using var icon = TrayIcon.Draw(VpnState.On);
        window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }
}
