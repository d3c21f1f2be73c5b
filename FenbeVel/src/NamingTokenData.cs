namespace FenbeVel;

/// <summary>
/// The saved form of one naming token (see NamingTokenModel), as AQProSheetSettings stores it.
/// </summary>
public class NamingTokenData
{
    public string ParameterName { get; set; }
    public string Prefix { get; set; }
    public string Suffix { get; set; }
    public string Separator { get; set; }
}
