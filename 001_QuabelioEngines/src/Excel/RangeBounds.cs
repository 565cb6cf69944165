using System.Buffers;



using System.Runtime;


using System.Linq.Expressions;




using System.Resources;



using System.Runtime.CompilerServices;

using System.Numerics;

using System;



namespace Quabelio.Engines.Excel
{
    /// <summary>
    /// One rectangular block of cells, given by its first and last row and
    /// column.
    /// </summary>
    internal readonly record struct RangeBounds(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
    {
        /// <summary>The smallest block that covers both ranges.</summary>
        public RangeBounds Union(RangeBounds other) => new(
            Math.Min(FirstRow, other.FirstRow), Math.Min(FirstColumn, other.FirstColumn),
            Math.Max(LastRow, other.LastRow), Math.Max(LastColumn, other.LastColumn));

        /// <summary>
        /// Delegates to RangeAddress.Contains, passing this block's corners first and the inner
        /// block's corners second, so the argument order matters.
        /// </summary>
        public bool Contains(RangeBounds inner) => RangeAddress.Contains(
            FirstRow, FirstColumn, LastRow, LastColumn,
            inner.FirstRow, inner.FirstColumn, inner.LastRow, inner.LastColumn);

        /// <summary>True when the last row or column lies before the first.</summary>
        public bool IsEmpty => LastRow < FirstRow || LastColumn < FirstColumn;

        /// <summary>
        /// Built from the four bounds through RangeAddress.Format, so it can be compared with the
        /// address strings kept on a sheet inspection.
        /// </summary>
        public string Address => RangeAddress.Format(FirstRow, FirstColumn, LastRow, LastColumn);
    }
}
