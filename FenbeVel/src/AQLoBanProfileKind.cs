namespace FenbeVel
{
    /// <summary>Which Lỗ Ban ruler a size is read on; the window sends the value as an int.</summary>
    public enum AQLoBanProfileKind
    {
        ClearOpening = 0,
        Building = 1,
        Memorial = 2
    }
}
