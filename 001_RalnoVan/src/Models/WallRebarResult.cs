/*
 * Counts the bars placed in a wall and collects issues, each made of a key and its arguments.
 */
namespace RalnoVan.Models;

public sealed class WallIssue
{
    public WallIssue(string key, params object[] args)
    {
        Key = key;
        Args = args;
    }

    public string   Key  { get; }
    public object[] Args { get; }

    /// <summary>
    /// With no arguments Id is the key alone; otherwise the key and arguments are joined by "|", so
    /// key "k" with arguments 2 and "a" gives "k|2|a".
    /// </summary>
    public string Id => Args.Length == 0 ? Key : Key + "|" + string.Join("|", Args);
}

public sealed class WallRebarResult
{
    public int LongBars      { get; set; }
    public int TransBars     { get; set; }
    public int TieBars       { get; set; }
    public int TiesPedidos   { get; set; }
    public int TransCurtains { get; set; }
    public int LongCurtains  { get; set; }
    public string? SkipReasonKey { get; set; }

    public List<WallIssue> Issues { get; } = new();

    public int Total => LongBars + TransBars + TieBars;
    public bool Ok => Total > 0;
}
