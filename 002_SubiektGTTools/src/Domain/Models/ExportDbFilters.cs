/*
 * Holds optional filter settings; every property is nullable and starts null until a caller sets
 * it.
 */
namespace SubiektGTTools.Domain.Models;

public class ExportDbFilters
{
    public int? Status { get; set; }
    public int? Rodzaj { get; set; }
    public int? GrupaId { get; set; }
    public string? Sku { get; set; }
    public string? EanNip { get; set; }
    public string? Nazwa { get; set; }
}
