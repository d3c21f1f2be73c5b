namespace FenbeVel
{
    /// <summary>
    /// The four view kinds a presentation style covers. The member names go into the template
    /// names (AQ_PRES_&lt;style&gt;_&lt;kind&gt;), so renaming one orphans the templates made before.
    /// </summary>
    public enum AQPresViewKind
    {
        FloorPlan,
        Elevation,
        Section,
        ThreeD
    }
}
