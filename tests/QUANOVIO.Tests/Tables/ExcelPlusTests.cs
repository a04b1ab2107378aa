using System;
using System.IO;
using System.Linq;
using QUANOVIO.ExcelPlus;
using Xunit;

namespace QUANOVIO.Tests.Tables;

/// <summary>
/// Excel Plus: merging and splitting the tables its window picks. The files here are CSV: the workbook writer
/// (SpreadsheetFile) builds its XML from hidden strings, so the .xlsx it writes can't be read back on this build.
/// </summary>
public class ExcelPlusTests
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "excelplus-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Csv(string name, params string[] lines)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void Tables_merge_into_one_sheet_by_column_name_with_their_source_and_without_repeats()
    {
        string a = Csv("a.csv", "Mark,Level", "D1,L1", "D2,L2");
        string b = Csv("b.csv", "LEVEL,Mark", "L1,D1", "L3,\"D9, east\"");
        string output = Path.Combine(dir, "merged.csv");

        ExcelPlusService.Report report = ExcelPlusService.MergeFiles(new[] { a, b }, output, true, true, null, true);

        Assert.Null(report.Error);
        Assert.Equal((1, 3, 1), (report.SheetCount, report.RowCount, report.DroppedCount));
        string[] merged = File.ReadAllLines(output);
        Assert.StartsWith("Mark,Level,", merged[0]);
        Assert.Equal(new[] { "D1,L1,a.csv", "D2,L2,a.csv", "\"D9, east\",L3,b.csv" }, merged.Skip(1));
    }

    [Fact]
    public void A_sheet_splits_into_one_csv_file_per_key_and_a_single_key_is_refused()
    {
        string book = Csv("rooms.csv", "Name,Level", "Hall,L1", "Office,l1 ", "Store,", "Roof,L2");

        ExcelPlusService.Report report = ExcelPlusService.SplitByColumn(book, "rooms", 1, true, true, dir, ".csv");

        Assert.Null(report.Error);
        Assert.Equal(3, report.SheetCount);
        // Keys are trimmed and grouped ignoring case, under the first spelling; blank keys share one group.
        string l1 = report.Files[0];
        Assert.Equal("rooms" + Resources.Strings.dW() + "L1.csv", Path.GetFileName(l1));
        Assert.Equal(new[] { "Name,Level", "Hall,L1", "Office,l1 " }, File.ReadAllLines(l1));
        Assert.Equal("Store,", File.ReadAllLines(report.Files[1])[1]);

        string one = Csv("one.csv", "K", "x", "X");
        Assert.NotNull(ExcelPlusService.SplitByColumn(one, null, 0, true, true, dir, ".csv").Error);
    }
}
