/*
 * Selects the output file format for an export: CSV or XLSX.
 */
namespace SubiektGTTools.Application.Services;

public enum ExportFormat
{
    Csv = 0,
    Xlsx = 1,
}
