/*
 * Measures an Excel worksheet through late-bound COM calls: the cell rectangle its shapes cover,
 * and the smallest font size in a used range. Each COM object it fetches is released in a finally
 * block. Interop failures are swallowed, so a measurement returns null or a default instead of
 * throwing.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    /// <summary>
    /// Returns null if the sheet has no shapes, if no shape has readable corner cells, or if
    /// reading the collection fails.
    /// </summary>
    private static RangeBounds? MeasureShapes(dynamic sheet)
    {
        dynamic? shapes = null;
        try
        {
            shapes = sheet.Shapes;
            int count = ExcelInterop.TryInt(() => shapes.Count) ?? 0;
            if (count <= 0) return null;
            RangeBounds? union = null;
            // COM collections are 1-based, so the index runs from 1 to count.
            for (int i = 1; i <= count; i++)
            {
                dynamic? shape = null;
                try
                {
                    shape = shapes.Item(i);
                    int? shapeRow1 = ExcelInterop.TryInt(() => shape.TopLeftCell.Row);
                    int? shapeCol1 = ExcelInterop.TryInt(() => shape.TopLeftCell.Column);
                    int? shapeRow2 = ExcelInterop.TryInt(() => shape.BottomRightCell.Row);
                    int? shapeCol2 = ExcelInterop.TryInt(() => shape.BottomRightCell.Column);
                    // A shape with an unreadable corner is skipped, and the union is built from
                    // the other shapes.
                    if (shapeRow1 is null || shapeCol1 is null || shapeRow2 is null || shapeCol2 is null) continue;
                    // Min and Max order the corners, so rows 9 and 4 give r1 = 4 and r2 = 9.
                    int r1 = Math.Min(shapeRow1.Value, shapeRow2.Value);
                    int c1 = Math.Min(shapeCol1.Value, shapeCol2.Value);
                    int r2 = Math.Max(shapeRow1.Value, shapeRow2.Value);
                    int c2 = Math.Max(shapeCol1.Value, shapeCol2.Value);
                    var bounds = new RangeBounds(r1, c1, r2, c2);
                    union = union is null ? bounds : union.Value.Union(bounds);
                }
                catch { }
                finally { ExcelInterop.Release(shape); }
            }
            return union;
        }
        catch
        {
            return null;
        }
        finally { ExcelInterop.Release(shapes); }
    }

    private static double SmallestFont(dynamic usedRange, int rowCount)
    {
        // usedRange.Font.Size is not a number when the range mixes font sizes. We fall back
        // to scanning the rows in the used range for the smallest real font size.
        double? rangeSize = ExcelInterop.TryDouble(() => usedRange.Font.Size);
        // A positive size is used as it is. A null or non-positive value leads to the row scan.
        if (rangeSize is > 0) return rangeSize.Value;

        double smallest = double.MaxValue;
        // Scans at most 200 rows, and still reads row 1 when rowCount is zero or negative.
        int sample = Math.Min(Math.Max(rowCount, 1), 200);
        for (int row = 1; row <= sample; row++)
        {
            dynamic? line = null;
            try
            {
                line = usedRange.Rows.Item(row);
                double? size = ExcelInterop.TryDouble(() => line.Font.Size);
                if (size is > 0 && size < smallest) smallest = size.Value;
            }
            catch { }
            finally { ExcelInterop.Release(line); }
        }
        // If no sampled row gives a positive size, the method returns 11.
        return smallest < double.MaxValue ? smallest : 11d;
    }
}
