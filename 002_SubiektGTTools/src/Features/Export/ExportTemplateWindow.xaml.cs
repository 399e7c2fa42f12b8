/*
 * Dialog window for the template view model; when the view model requests closing, it sets
 * DialogResult from Zatwierdzono and closes.
 */
using System.Windows;

namespace SubiektGTTools.Features.Export
{
    public partial class ExportTemplateWindow : Window
    {
        public ExportTemplateWindow(ExportTemplateViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.ZamknijRequested += () =>
            {
                DialogResult = vm.Zatwierdzono;
                Close();
            };
        }
    }
}
