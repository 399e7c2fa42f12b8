/*
 * Dialog code-behind that shares its view model as DataContext and closes with false on cancel, or
 * true once the view model reports a verified key.
 */
using System.Windows;

namespace SubiektGTTools.Features.License;

public partial class LicenseWindow : Window
{
    private readonly LicenseWindowViewModel _vm;

    public LicenseWindow(LicenseWindowViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    public bool LockMode
    {
        get => _vm.LockMode;
        set => _vm.LockMode = value;
    }

    private void BtnAnuluj_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnKontynuuj_Click(object sender, RoutedEventArgs e)
    {
        // Continue keeps the dialog open with a warning until a key check has succeeded.
        if (!_vm.ValidatedOk)
        {
            MessageBox.Show(this,
                "Najpierw zweryfikuj klucz licencyjny.",
                "Aktywacja licencji",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }
}
