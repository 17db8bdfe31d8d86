using System.Globalization;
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

    /// <summary>
    /// The subtitle page's step buttons name their value in the Tag ("Name|min|max|step", with an
    /// "OverlayWindow." prefix for the overlay state) and its sliders bind it; a name that is not a
    /// writable property of the settings, a range the wrong way round or a − that steps up leaves
    /// the control doing nothing or the wrong thing.
    /// </summary>
    [Fact]
    public void EverySubtitleStepButtonAndSliderNamesASetting()
    {
        var page = File.ReadAllText(Path.Combine(ProjectFolder(), "src", "SubtitleSettingPage.xaml"));
        var controls = Regex.Matches(page, @"<(Button|Slider)\b[^>]*>").Select(match => match.Value)
            .Where(control => control.Contains("Step_Click") || control.StartsWith("<Slider")).ToArray();

        Assert.NotEmpty(controls);
        Assert.DoesNotContain(controls, control =>
        {
            var tag = Regex.Match(control, @"Tag=""([\w.]+)\|([-\d.]+)\|([-\d.]+)\|([-\d.]+)""");
            var path = tag.Success ? tag.Groups[1].Value : Regex.Match(control, @"Value=""\{Binding ([\w.]+), Mode=TwoWay\}""").Groups[1].Value;
            System.Reflection.PropertyInfo? property = null;
            Type? type = typeof(LiveCaptionsTranslator.models.Setting);
            foreach (var name in path.Split('.'))
                type = (property = type?.GetProperty(name))?.PropertyType;
            double Number(int group) => double.Parse(tag.Groups[group].Value, CultureInfo.InvariantCulture);
            return property is not { CanWrite: true }
                || tag.Success && (Number(2) >= Number(3) || Number(4) == 0 || Number(4) < 0 != control.Contains("Content=\"−\""));
        });
    }

    private static HashSet<string> Captures(IEnumerable<string> texts, string pattern) => texts
        .SelectMany(text => Regex.Matches(text, pattern))
        .SelectMany(match => match.Groups.Values.Skip(1).Where(group => group.Success).Select(group => group.Value))
        .ToHashSet();

    private static string ProjectFolder([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(source), AppContext.BaseDirectory })
            for (var folder = start; folder is not null; folder = Path.GetDirectoryName(folder))
                if (Directory.Exists(Path.Combine(folder, "LiveCaptionsTranslator")))
                    return Path.Combine(folder, "LiveCaptionsTranslator");
        throw new DirectoryNotFoundException("LiveCaptionsTranslator");
    }
}
