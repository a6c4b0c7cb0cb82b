namespace PelvaVan.Services.Excel;

/// <summary>Sheets of a class workbook.</summary>
[Flags]
public enum ExcelParts
{
    Students = 1,
    Marks = 2,
    Notes = 4,
    Attendance = 8,
    Sanchika = 16
}
