// Stand-in for the GS1 DataBar encoder library that no package serves; see DatabarEncoder.cs.
namespace ShildConverter
{
    /// <summary>
    /// Symbologies the DataBar encoder makes.
    /// </summary>
    public enum Symbology
    {
        DatabarExpandedStacked
    }
}
