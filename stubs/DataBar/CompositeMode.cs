// Stand-in for the GS1 DataBar encoder library that no package serves; see DatabarEncoder.cs.
namespace ShildConverter
{
    /// <summary>
    /// Composite component kind. It matters only with a composite message; the label program
    /// passes none, so no composite part is encoded.
    /// </summary>
    public enum CompositeMode
    {
        CCA
    }
}
