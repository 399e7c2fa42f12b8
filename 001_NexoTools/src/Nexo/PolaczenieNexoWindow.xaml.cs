using System.Windows;

namespace NexoTools.Nexo;

/// <summary>
/// Okno połączenia z nexo. Zamyka się z wynikiem dopiero wtedy, gdy ViewModel
/// sprawdzi połączenie z bazą.
/// </summary>
public partial class PolaczenieNexoWindow : Window
{
    private readonly PolaczenieNexoViewModel _vm;

    /// <summary>Ustawienia nexo wpisane w oknie — po jego zatwierdzeniu.</summary>
    public UstawieniaNexo? Wynik { get; private set; }

    public PolaczenieNexoWindow(PolaczenieNexoViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // PasswordBox.Password cannot be bound, so passwords are copied by hand, on every change,
        // so that refreshing databases and operators uses what was just typed.
        HasloSqlBox.Password = vm.HasloSql;
        HasloOperatoraBox.Password = vm.HasloOperatora;
        HasloSqlBox.PasswordChanged += (_, _) => _vm.HasloSql = HasloSqlBox.Password;
        HasloOperatoraBox.PasswordChanged += (_, _) => _vm.HasloOperatora = HasloOperatoraBox.Password;
    }

    private async void Zapisz_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second check while one runs. It is re-enabled even after a failed check.
        ZapiszButton.IsEnabled = false;
        try
        {
            if (!await _vm.SprawdzAsync()) return;
            // Read after the check, so an installation switched to match the database is included.
            Wynik = _vm.DoUstawien();
            DialogResult = true;
        }
        finally
        {
            ZapiszButton.IsEnabled = true;
        }
    }
}
