// Stand-in for the cloud service (README "Cloud stand-in"): what clients send is kept here, in memory and as one
// JSON file a set in the state folder (tokens.json, workstations.json, tasks.json, jobs.json, ...), so that a
// person can look, and a restarted stand-in answers from the same state. Uploaded files go to drivers/ and logs/.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

class Store
{
    public static readonly string[] Sets = { "codes", "tokens", "workstations", "tasks", "jobs", "errors", "drivers", "logs", "payloads" };
    /// <summary>JSON as written out: non-ASCII letters and quotes as they are, not as \u escapes.</summary>
    public static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new(Plain) { WriteIndented = true };
    readonly Dictionary<string, JsonArray> sets = new();
    public readonly string Dir;

    public Store(string dir)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        foreach (string s in Sets)
        {
            string f = Path.Combine(dir, s + ".json");
            sets[s] = File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)).AsArray() : new JsonArray();
        }
    }

    public JsonArray this[string set] => sets[set];

    public void Save(string set) => File.WriteAllText(Path.Combine(Dir, set + ".json"), sets[set].ToJsonString(Indented));

    public JsonObject Add(string set, JsonObject rec)
    {
        sets[set].Add(rec);
        Save(set);
        return rec;
    }

    public JsonObject Find(string set, string key, string value) =>
        value == null ? null : sets[set].OfType<JsonObject>().FirstOrDefault(r => (string)r[key] == value);

    /// <summary>Keeps an uploaded file under the state folder; returns its path relative to that folder.</summary>
    public string SaveFile(string folder, string name, Stream data)
    {
        Directory.CreateDirectory(Path.Combine(Dir, folder));
        string rel = Path.Combine(folder, name);
        using (var f = File.Create(Path.Combine(Dir, rel)))
            data.CopyTo(f);
        return rel;
    }

    public JsonObject Dump()
    {
        var o = new JsonObject();
        foreach (string s in Sets)
            o[s] = sets[s].DeepClone();
        return o;
    }
}
