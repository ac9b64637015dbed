using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WaterparkSeats.Tests;

/// <summary>
/// Runs the host program in its own process and working directory, as a user would: a command
/// script on standard input, the log, the prompt and the state lines on standard output.
/// </summary>
internal sealed class HostRun
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("seats-").FullName;
    public string Output { get; private set; } = "";
    /// <summary>The lines of each `state` command, in order.</summary>
    public List<string[]> States { get; } = new();

    public string ConfigFile(string name) => Path.Combine(Dir, "BepInEx", "config", name);

    public HostRun WithFile(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(name)));
        File.WriteAllText(ConfigFile(name), text);
        return this;
    }

    public HostRun Run(string script, string locale = "C.UTF-8")
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\"")
        {
            WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        psi.Environment["LANG"] = locale;
        psi.Environment["LC_ALL"] = locale;
        using var p = Process.Start(psi);
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        Output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        States.Clear();
        var lines = Output.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] == "> state")
                States.Add(lines.Skip(i + 1).TakeWhile(l => l.StartsWith("state ")).ToArray());
        return this;
    }

    /// <summary>The line of state number n that starts with "state " + key.</summary>
    public string Line(int n, string key) => States[n].Single(l => l.StartsWith("state " + key + " "));

    /// <summary>The first vector on that line.</summary>
    public (float x, float y, float z) Vec(int n, string key)
    {
        var m = Regex.Match(Line(n, key), @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return (F(1), F(2), F(3));
    }

    public int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;
}
