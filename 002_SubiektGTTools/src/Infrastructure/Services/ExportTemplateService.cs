/*
 * Writes an empty Excel import template whose first row holds one bold header per chosen field. If
 * any chosen field has an id from 157 to 159, the template becomes a fixed three-column components
 * sheet, the other chosen fields are left out, and the workbook gets a custom property tag.
 * Otherwise each header is the field's name followed by its code in brackets.
 */
using ClosedXML.Excel;
using SubiektGTTools.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SubiektGTTools.Application.Services;

namespace SubiektGTTools.Infrastructure.Services
{
    public class ExportTemplateService : IExportTemplateService
    {
        public void EksportujXlsx(string sciezka, IEnumerable<SubiektField> wybranePola)
        {
            using var wb = new XLWorkbook();
            var pola = wybranePola.ToList();
            var isSkladniki = pola.Any(f => f.Id is >= 157 and <= 159);
            var ws = isSkladniki
                ? wb.AddWorksheet("Skladniki kompletow")
                : wb.AddWorksheet("Szablon");

            int col = 1;
            if (isSkladniki)
            {
                string[] naglowki = ["symbolKomplet", "symbolSkladnik", "iloscSkladnik"];
                foreach (var n in naglowki)
                {
                    ws.Cell(1, col).Value = n;
                    ws.Cell(1, col).Style.Font.Bold = true;
                    col++;
                }
                wb.CustomProperties.Add("SubiektGTToolsTyp", "Skladniki");
            }
            else
            {
                foreach (var f in pola)
                {
                    // A name that already ends in a bracketed code has it removed first, so it
                    // does not get a second one.
                    var baza = StripExistingBracket(f.Nazwa);
                    ws.Cell(1, col).Value = $"{baza} [{f.Pole}]";
                    ws.Cell(1, col).Style.Font.Bold = true;
                    col++;
                }
            }
            ws.Columns().AdjustToContents();
            wb.SaveAs(sciezka);
        }

        private static string StripExistingBracket(string n)
        {
            // Removes only one trailing group whose content starts with a letter or underscore, so
            // "Ilość (kg)" loses "(kg)" but "Cena (2)" is kept.
            return Regex.Replace(n ?? "", @"\s*[\[\(][a-zA-Z_][a-zA-Z0-9_]*[\]\)]\s*$", "").Trim();
        }
    }
}
