using System.Diagnostics;
using System.Windows;

namespace VpnKnapp.Infrastructure;

public static class Native
{
    /// <summary>Öppnar en adress eller fil med det program Windows har valt för den.</summary>
    public static void Open(string target)
        => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    /// <summary>Ger fönstret storleken, men högst maxFraction av skärmens arbetsyta, och centrerar det.</summary>
    public static void FitAndCenter(Window window, double width, double height, double maxFraction)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(width, area.Width * maxFraction);
        window.Height = Math.Min(height, area.Height * maxFraction);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }
}
