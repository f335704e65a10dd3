/// <summary>
/// Three strings, name, cdmaterials and surfaceprop, each starting as empty.
/// </summary>
public class Model
{
    public string name = "";
    public string cdmaterials = "";
    public string surfaceprop = "";
}
