namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
}
