/*
 * Turns a device test result into an .xlsx file held in memory. Label/value pairs go on a summary
 * sheet, and a second sheet gets a header row plus one row per register result. The workbook is
 * saved to a MemoryStream and its bytes are returned.
 */
using ClosedXML.Excel;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Writes a device test as an .xlsx workbook: a summary sheet and one row per register or command.
/// </summary>
public sealed class DeviceTestExcelExporter
{
    public byte[] Create(DeviceTestResponse result)
    {
        using var workbook = new XLWorkbook();
        var summary = workbook.Worksheets.Add("Riepilogo");
        // Each pair becomes one summary row, with the label in column A and the value in column B;
        // the start and end instants are written as their UTC DateTime, so the cells show the UTC
        // times the labels name.
        object?[][] rows =
        [
            ["Dispositivo", result.DeviceId], ["Nome", result.DisplayName], ["Host", result.Host],
            ["Porta", result.Port], ["Unit ID", result.UnitId],
            ["Inizio (UTC)", result.StartedAtUtc.UtcDateTime], ["Fine (UTC)", result.CompletedAtUtc.UtcDateTime],
            ["Durata (ms)", result.DurationMs], ["Letture riuscite", result.SuccessCount], ["Letture fallite", result.FailureCount],
            ["Obbligatori presenti", result.RequiredPresentCount], ["Obbligatori mancanti", result.RequiredMissingCount],
            ["Diagnostici non disponibili", result.DiagnosticUnavailableCount]
        ];
        for (var row = 0; row < rows.Length; row++)
        {
            summary.Cell(row + 1, 1).Value = rows[row][0]?.ToString();
            summary.Cell(row + 1, 2).Value = XLCellValue.FromObject(rows[row][1]);
        }

        var sheet = workbook.Worksheets.Add("Registri");
        string[] headers = ["Codice", "Descrizione", "Categoria", "Indirizzo", "Lunghezza", "Tipo", "Scala", "Unità", "Abilitato",
            "Obbligatorio", "Esito", "Valore", "Testo", "Stato decodificato", "Valore grezzo", "Errore"];
        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(1, column + 1).Value = headers[column];
        }
        sheet.Row(1).Style.Font.Bold = true;

        for (var index = 0; index < result.Registers.Count; index++)
        {
            var item = result.Registers[index];
            // Order and count must match headers, because the array index picks the column; the
            // booleans become the words sì/no or OK/Errore rather than cell booleans.
            object?[] values = [item.Code, item.Description, item.Category, item.Address, item.Length, item.DataType, item.Scale,
                item.Unit, item.Enabled ? "sì" : "no", item.RequiredForCommissioning ? "sì" : "no", item.Success ? "OK" : "Errore",
                item.NumericValue, item.TextValue, item.DecodedStatus, item.RawValue, item.Error];
            for (var column = 0; column < values.Length; column++)
            {
                // Data starts at row 2 because row 1 holds the headers.
                sheet.Cell(index + 2, column + 1).Value = XLCellValue.FromObject(values[column]);
            }
        }
        // Runs after all rows are written, so each column width fits its longest value.
        sheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
