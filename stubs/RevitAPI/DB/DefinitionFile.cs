// Stand-in for Revit's API: Autodesk.Revit.DB.DefinitionFile, a shared parameter file (tab-separated text, GROUP and PARAM lines),
// read when opened and written again whenever a group or definition is created in it.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Reads a tab-separated file line by line: GROUP lines add groups keyed by their id, PARAM
    /// lines join a group already read or are dropped, and other lines are ignored. Write rewrites
    /// the whole file, numbering groups 1 to n in list order.
    /// </summary>
    public class DefinitionFile
    {
        private static readonly Dictionary<string, ForgeTypeId> Types = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text, ["LENGTH"] = SpecTypeId.Length, ["AREA"] = SpecTypeId.Area,
            ["VOLUME"] = SpecTypeId.Volume, ["ANGLE"] = SpecTypeId.Angle, ["YESNO"] = SpecTypeId.Boolean.YesNo,
        };

        private DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        internal string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Open(string filename)
        {
            var file = new DefinitionFile(filename);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in System.IO.File.ReadAllLines(filename))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3) groups[f[1]] = file.Groups.Add(f[2]);
                else if (f[0] == "PARAM" && f.Length >= 6 && groups.TryGetValue(f[5], out var g))
                {
                    var options = new ExternalDefinitionCreationOptions(f[2], Types.TryGetValue(f[3], out var t) ? t : new ForgeTypeId(f[3]))
                    {
                        GUID = Guid.Parse(f[1]),
                        Visible = f.Length <= 6 || f[6] != "0",
                        Description = f.Length > 7 ? f[7] : string.Empty,
                        UserModifiable = f.Length <= 8 || f[8] != "0",
                    };
                    g.Definitions.Add(options);
                }
            }
            return file;
        }

        internal void Write()
        {
            var lines = new List<string> { "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME" };
            var groups = Groups.Items.ToList();
            for (int i = 0; i < groups.Count; i++) lines.Add("GROUP\t" + (i + 1) + "\t" + groups[i].Name);
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE");
            for (int i = 0; i < groups.Count; i++)
                foreach (var d in groups[i].Definitions.Items)
                {
                    var type = Types.FirstOrDefault(kv => kv.Value == d.GetDataType()).Key ?? d.GetDataType().TypeId;
                    lines.Add(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, type, string.Empty, (i + 1).ToString(),
                        d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0"));
                }
            System.IO.File.WriteAllLines(Filename, lines);
        }
    }
}
