/*
 * Loads mission JSON files from folders and checks them before a run. Read parses one file, fills
 * an Entry's id, name and description, and stops at the first size, shape, id, format or stage
 * error with a Problem message. Problem checks each stage's do and then lists against the known
 * action words and hands each until condition to ConditionProblem, which recurses through all, any
 * and not. List reads the *.json files of each folder in name order and marks a later file whose
 * id repeats an earlier good one. Callers may pass their own word sets; otherwise the static
 * arrays are used.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorviTec.Map;

public static class MissionFiles
{
    /// <summary>
    /// The result of reading one file. Problem holds the first reason it was rejected, and Json is
    /// set only when no problem was found, so Ok is true only for a usable mission.
    /// </summary>
    public sealed class Entry
    {
        public string File;
        public string Dir;
        public string Problem;
        public JsonObject Json;

        public bool Ok => Problem == null && Json != null;
        public string FileName => System.IO.Path.GetFileName(File);
        /// <summary>
        /// These stay empty when reading stops before the id is read, but a file rejected later
        /// still shows its id and name.
        /// </summary>
        public string Id = "", Name = "", About = "";
    }

    /// <summary>
    /// The action and condition words a stage may use.
    /// </summary>
    public static readonly string[] ActionWords =
    {
        "spawn", "call", "marker", "unmark", "set", "say", "give", "remove",
        "open", "goto", "win", "fail", "ground",
        "scatter"
    };
    public static readonly string[] ConditionWords =
    {
        "dead", "destroyed", "have", "near", "started", "opened", "landed",
        "aboard",
        "timer", "all_dead", "all", "any", "not",
        "thrown", "bought", "ship", "vehicle", "driving",
        "lifted", "shredded", "deposited", "running",
        "mining", "swiped", "fused"
    };

    /// <summary>
    /// Lets mission files carry comments and trailing commas in the parse done by Read.
    /// </summary>
    public static readonly JsonDocumentOptions JsonOptions =
        new() { CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true };

    /// <summary>
    /// Reads one mission file. Comments are allowed; a bad file comes back
    /// with Problem set.
    /// </summary>
    public static Entry Read(string file,
        System.Collections.Generic.ICollection<string> actions = null,
        System.Collections.Generic.ICollection<string> conditions = null)
    {
        var e = new Entry { File = file, Dir = System.IO.Path.GetDirectoryName(file) ?? "" };
        try
        {
            // A file over 1 MB (1,048,576 bytes) is refused before its text is read.
            if (new System.IO.FileInfo(file).Length > 1024 * 1024)
            {
                e.Problem = "larger than 1 MB: not a mission file";
                return e;
            }
            if (JsonNode.Parse(System.IO.File.ReadAllText(file), null, JsonOptions) is not JsonObject m)
            {
                e.Problem = "not a JSON object";
                return e;
            }
            if (m["id"] == null)
            {
                // A missing id defaults to the file name without its extension and is written into
                // the JSON itself, so raid.json gets the id raid.
                m["id"] = System.IO.Path.GetFileNameWithoutExtension(file);
            }
            e.Id = (string)m["id"] ?? "";
            e.Name = (string)m["name"] ?? e.Id;
            e.About = (string)m["description"] ?? "";
            // An empty id, or one with any character other than a letter, digit, underscore or
            // hyphen, rejects the file.
            if (e.Id.Length == 0 || !e.Id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-'))
            {
                e.Problem = "the id \"" + e.Id + "\" may only have letters, digits and _";
                return e;
            }
            // A missing format or any value other than the integer 1 fails here.
            if ((int?)m["format"] != 1)
            {
                e.Problem = "not a format 1 mission (\"format\": 1 is missing)";
                return e;
            }
            if (m["stages"] is not JsonArray stages || stages.Count == 0)
            {
                e.Problem = "it has no stages";
                return e;
            }
            // Json is set only when the word check passes, which makes Ok true.
            e.Problem = Problem(m, actions ?? ActionWords, conditions ?? ConditionWords);
            if (e.Problem == null)
            {
                e.Json = m;
            }
        }
        catch (JsonException j)
        {
            // Only the first sentence of the parser message is kept, and the line is shown
            // one-based because JsonException counts lines from zero.
            e.Problem = "not valid JSON (" + j.Message.Split('.')[0] + ", line " +
                (j.LineNumber + 1) + ")";
        }
        catch (System.Exception x)
        {
            // Any other failure, such as a file that cannot be read, becomes the Problem text
            // instead of escaping.
            e.Problem = x.Message;
        }
        return e;
    }

    /// <summary>
    /// Catches the wording mistakes before a run does: an action or
    /// condition the mission names that the game does not have.
    /// </summary>
    public static string Problem(JsonObject m, System.Collections.Generic.ICollection<string> actions,
        System.Collections.Generic.ICollection<string> conditions)
    {
        var stages = m["stages"] as JsonArray;
        if (stages == null)
        {
            return "it has no stages";
        }
        foreach (var s in stages)
        {
            if (s is not JsonObject o)
            {
                return "a stage must be an object";
            }
            var id = (string)o["id"] ?? "?";
            // Both the do and then lists are checked; a missing or non-array value is treated as
            // an empty list.
            foreach (JsonNode b in new JsonNode[] { o["do"], o["then"] })
            {
                foreach (var a in (b as JsonArray) ?? new JsonArray())
                {
                    // An action object passes if any one of its keys is a known action word; its
                    // other keys are not checked.
                    if (a is not JsonObject d || !d.Any(k => actions.Contains(k.Key)))
                    {
                        return $"stage {id}: unknown action \"{((a as JsonObject)?.FirstOrDefault().Key)}\"";
                    }
                }
            }
            if (o["until"] is { } c)
            {
                var w = ConditionProblem(c, id, conditions);
                if (w != null)
                {
                    return w;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// "all" and "any" hold conditions, "not" holds one.
    /// </summary>
    static string ConditionProblem(JsonNode c, string stage, System.Collections.Generic.ICollection<string> conditions)
    {
        if (c is not JsonObject o)
        {
            return "stage " + stage + ": a condition must be an object";
        }
        // The condition word is the first key, in the object's order, that is in the known set;
        // unknown keys before it are ignored.
        var w = o.Select(k => k.Key).FirstOrDefault(conditions.Contains);
        if (w == null)
        {
            return $"stage {stage}: unknown condition \"{o.FirstOrDefault().Key}\"";
        }
        // Each member of an all or any array is checked in turn, so the first bad nested condition
        // is the one reported.
        if ((w == "all" || w == "any") && o[w] is JsonArray l)
        {
            foreach (var x in l)
            {
                if (ConditionProblem(x, stage, conditions) is { } p)
                {
                    return p;
                }
            }
        }
        if (w == "not")
        {
            return ConditionProblem(o["not"], stage, conditions);
        }
        return null;
    }

    /// <summary>
    /// Every mission in the folders, sorted by file name. Of two files with
    /// the same id, the later one says so rather than hiding a row.
    /// </summary>
    public static List<Entry> List(IEnumerable<string> dirs,
        System.Collections.Generic.ICollection<string> actions = null,
        System.Collections.Generic.ICollection<string> conditions = null)
    {
        var list = new List<Entry>();
        foreach (var d in dirs)
        {
            string[] files;
            try
            {
                // A missing folder yields no files. Case-insensitive sorting decides the order,
                // and with it which of two duplicates gets flagged.
                files = System.IO.Directory.Exists(d)
                    ? System.IO.Directory.GetFiles(d, "*.json").OrderBy(f => f,
                        System.StringComparer.OrdinalIgnoreCase).ToArray()
                    : System.Array.Empty<string>();
            }
            catch
            {
                // A folder that cannot be listed is skipped.
                continue;
            }
            foreach (var f in files)
            {
                var e = Read(f, actions, conditions);
                // A good file is compared only against good entries already listed from any
                // folder, with ids matched ignoring case, so Raid and raid collide.
                if (e.Ok && list.FirstOrDefault(x => x.Ok &&
                    string.Equals(x.Id, e.Id, System.StringComparison.OrdinalIgnoreCase)) is { } dup)
                {
                    e.Problem = $"the same id \"{e.Id}\" as {dup.FileName}: give it its own \"id\"";
                    // Clearing Json makes Ok false while the entry stays in the list to show its
                    // message.
                    e.Json = null;
                }
                list.Add(e);
            }
        }
        return list;
    }
}
