using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace GameVoiceCN.Tests;

/// <summary>
/// WPF windows do not open on Linux, so the main project's XAML and code are read for the lookups
/// that throw when a window loads and their target is missing.
/// </summary>
public sealed class ResourceLookupTests
{
    [Fact]
    public void EveryLookedUpResourceKeyDictionaryAndImageIsDefined()
    {
        var project = ProjectFolder();
        var files = Directory.EnumerateFiles(Path.Combine(project, "src"), "*.*", SearchOption.AllDirectories)
            .Where(file => file.EndsWith(".xaml") || file.EndsWith(".cs"))
            .Select(File.ReadAllText)
            .ToArray();
        // Keys are defined in XAML dictionaries, or in code by App.SetBrush and Resources[key] = ….
        var defined = Captures(files, @"x:Key=""([^""]+)""|\bSetBrush\(""([^""]+)""|Resources\[""([^""]+)""\]\s*=");
        var used = Captures(files, @"\{StaticResource\s+([^}\s]+)\}")
            .Concat(Captures(files, @"\b(?:FindResource|Brush)\(([^()]*)\)")
                .SelectMany(arguments => Regex.Matches(arguments, @"""([^""]+)""").Select(match => match.Groups[1].Value)));
        // Dictionary Source paths and image pack URIs name files of the project.
        var paths = Captures(files, @"""(?:pack://application:,,,)?/(?:GameVoiceCN;component/)?([\w./-]+\.(?:xaml|png|svg|ico))""");

        Assert.Empty(used.Where(key => !defined.Contains(key))
            .Concat(paths.Where(path => !File.Exists(Path.Combine(project, path))))
            .Distinct());
    }

    private static HashSet<string> Captures(IEnumerable<string> texts, string pattern) => texts
        .SelectMany(text => Regex.Matches(text, pattern))
        .SelectMany(match => match.Groups.Values.Skip(1).Where(group => group.Success).Select(group => group.Value))
        .ToHashSet();

    private static string ProjectFolder([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(source), AppContext.BaseDirectory })
            for (var folder = start; folder is not null; folder = Path.GetDirectoryName(folder))
                if (Directory.Exists(Path.Combine(folder, "001_LiveCaptionsTranslator")))
                    return Path.Combine(folder, "001_LiveCaptionsTranslator");
        throw new DirectoryNotFoundException("001_LiveCaptionsTranslator");
    }
}
