// Stand-in for the GS1 DataBar encoder library that no package serves; see DatabarEncoder.cs.
namespace ShildConverter
{
    /// <summary>
    /// One module row of a symbol: RowCount modules (1 = dark), RowHeight in module heights.
    /// </summary>
    public class SymbolData
    {
        private readonly byte[] rowData;

        public SymbolData(byte[] rowData, float rowHeight)
        {
            this.rowData = rowData;
            RowHeight = rowHeight;
        }

        public float RowHeight { get; }

        public int RowCount => rowData.Length;

        public byte[] GetRowData()
        {
            return rowData;
        }
    }
}
