namespace BriroNor.Core.Licensing;

/// <summary>Counts the demo saves of one tool, in a small file in the user's application-data
/// folder.</summary>
public sealed class TrialCounter
{
    private readonly string _file;

    /// <param name="toolId">Names the counter file, so each tool counts its own saves.</param>
    /// <param name="file">Another file to keep the count in.</param>
    public TrialCounter(string toolId, string? file = null)
    {
        _file = file ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            "BriroNor", toolId + ".trial");
    }

    /// <summary>The saves used so far; 0 before the first.</summary>
    public int Used()
    {
        try
        {
            return int.TryParse(File.ReadAllText(_file).Trim(), out var n) ? n : 0;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>Counts one more save and returns the new count.</summary>
    public int Add()
    {
        var n = Used() + 1;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, n.ToString());
        return n;
    }
}
