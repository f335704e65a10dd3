using System.Collections.Generic;

public class Rule
{
    public string name;
    public string qcpath = "";
    public string cdmaterials = "";
    public string surfaceprop = "";
    // The usual name of a QC's skin group, used when the rule was not read from a template.
    public string texturegroup = "skinfamilies";
    public uint clusterSize;
    public uint distance;
    public List<string> peers = new List<string>();
    public List<string> skins = new List<string>();

    public Rule(string name)
    {
        this.name = name;
    }
}
