namespace lable_redo_v4
{
    /// <summary>
    /// One ЧЗ (DataMatrix) code read from the dMatrix table; gs1 holds its parsed parts when known.
    /// </summary>
    public class DMatrixClass
    {
        public long id;
        public string Code = "";
        public GS1_Content? gs1;
    }
}
