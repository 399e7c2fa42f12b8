using System.Windows;
using SubiektGTTools.Features.Shell;
using SubiektGTTools.Features.Wizard;

namespace SubiektGTTools;

/// <summary>
/// Główne okno aplikacji — host wizarda importu. Nagłówek z wersją i
/// powiadomienie o aktualizacji korzystają z AktualizacjaViewModel;
/// Content jedyna pozycja: WizardView.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(WizardViewModel vm, WizardView wizardView, AktualizacjaViewModel aktualizacja)
    {
        // Named elements stay null until this runs.
        InitializeComponent();
        DataContext = vm;
        // Header and notice override the inherited wizard DataContext so they bind to the update
        // view model.
        NaglowekWersja.DataContext = aktualizacja;
        PowiadomienieAktualizacji.DataContext = aktualizacja;
        MainContent.Content = wizardView;
    }
}
