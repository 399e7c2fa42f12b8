/*
 * Declares writing an XLSX file at a path from the chosen fields.
 */
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Application.Services;

public interface IExportTemplateService
{
    void EksportujXlsx(string sciezka, IEnumerable<SubiektField> wybranePola);
}
