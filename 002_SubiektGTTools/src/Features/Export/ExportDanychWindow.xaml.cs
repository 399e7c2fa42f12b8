/*
 * Window code-behind that binds to its view model and shows the saved path in a message box when
 * the view model reports a finished export. A left click on a grid row toggles that record's
 * selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Features.Export
{
    public partial class ExportDanychWindow : Window
    {
        public ExportDanychWindow(ExportDanychViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.EksportZapisano += OnEksportZapisano;
            // Removes the handler on unload, so the view model no longer calls into this window
            // afterwards.
            Unloaded += (_, _) => vm.EksportZapisano -= OnEksportZapisano;
        }

        private void RekordyGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only clicks whose original element carries an EksportRekordVM as DataContext toggle
            // anything; others are ignored.
            if (e.OriginalSource is not FrameworkElement fe) return;
            if (fe.DataContext is not EksportRekordVM rekord) return;
            rekord.Zaznaczony = !rekord.Zaznaczony;
        }

        private void OnEksportZapisano(string path)
        {
            MessageBox.Show($"Plik zapisano:\n{path}", "Eksport zakończony",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
