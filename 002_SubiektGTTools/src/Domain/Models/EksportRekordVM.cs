/*
 * Row whose Zaznaczony flag starts true and raises change notifications; Id, Symbol and Nazwa are
 * plain properties that raise none.
 */
namespace SubiektGTTools.Domain.Models;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class EksportRekordVM : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private bool zaznaczony = true;
    public string Symbol { get; set; } = "";
    public string Nazwa { get; set; } = "";
}
