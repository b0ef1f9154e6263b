using System.IO;

namespace TalreLia.Core;

public static class OutputNamer
{
    /// <summary>
    /// &lt;name&gt;_faceblur_&lt;yyyyMMdd_HHmmss&gt;.mp4 in dir; when that name or its .part is
    /// taken (two runs in the same second), _2, _3 … is added.
    /// </summary>
    public static string Build(string dir, string input, DateTime now)
    {
        string stem = $"{Path.GetFileNameWithoutExtension(input)}_faceblur_{now:yyyyMMdd_HHmmss}";
        string path = Path.Combine(dir, stem + ".mp4");
        for (int i = 2; File.Exists(path) || File.Exists(path + ".part"); i++)
            path = Path.Combine(dir, $"{stem}_{i}.mp4");
        return path;
    }
}
