using System.Windows;

using SubiektGTTools.Platforma;

namespace NexoTools.Pomoc;

/// <summary>Pokazuje okno pomocy — nad oknem właściciela, gdy jest widoczne, inaczej na środku ekranu.</summary>
public sealed class PomocNexo : IPomocSystemu
{
    public void Pokaz(Window? wlasciciel)
    {
        var okno = new PomocWindow();

        // WPF rejects an Owner that has never been shown, so the window must be visible.
        if (wlasciciel is not null && wlasciciel.IsVisible)
        {
            okno.Owner = wlasciciel;
            okno.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            okno.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Modal, so this returns only after the help window closes.
        okno.ShowDialog();
    }
}
