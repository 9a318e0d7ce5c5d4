/*
 * Integration tests that start Cynotec.exe under mono and check two things: what it prints, and
 * which keys it leaves under HKEY_CLASSES_ROOT. Each instance copies the exe into a fresh temp
 * folder, and only some tests add the jar beside it. The constructor empties a shared registry
 * folder. Tests seed keys through Registry.ClassesRoot in this process, call Run, and then read
 * the keys back and compare them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Each test runs Cynotec.exe under mono from a fresh folder, against a registry folder of its own.
public class CynotecTests : IDisposable
{
    /// <summary>
    /// One fixed folder shared by every instance; the constructor deletes and recreates it, so each
    /// test starts with no registry keys.
    /// </summary>
    static readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "cynotec-tests-registry");
    /// <summary>
    /// Folder of the test assembly, from which both Cynotec.exe and cynotec.jar are copied.
    /// </summary>
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The GUID in "N" format makes the folder unique per instance; Dispose deletes it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "cynotec-tests-" + Guid.NewGuid().ToString("N"));
    readonly string exe;
    readonly string jar;

    public CynotecTests()
    {
        // Processes started by Run inherit this variable unless Run is given a registryPath to
        // override it.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        if (Directory.Exists(RegistryPath))
        {
            Directory.Delete(RegistryPath, true);
        }
        Directory.CreateDirectory(RegistryPath);
        Directory.CreateDirectory(folder);
        exe = Path.Combine(folder, "Cynotec.exe");
        jar = Path.Combine(folder, "cynotec.jar");
        // Only the exe is copied here; tests that need the jar call AddJar, so a test can run
        // without it.
        File.Copy(Path.Combine(Built, "Cynotec.exe"), exe);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    void AddJar()
    {
        File.Copy(Path.Combine(Built, "cynotec.jar"), jar);
    }

    string Run(string registryPath, params string[] args)
    {
        // Each argument is wrapped in double quotes, so "my plan.con" stays one argument; args
        // {"a.con","b.con"} give: mono "<exe>" "a.con" "b.con".
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"" + string.Concat(args.Select(a => " \"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        if (registryPath != null)
        {
            // With null, the child keeps the inherited registry folder.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
        }
        using (var process = Process.Start(start))
        {
            // Closing stdin gives the child end-of-input at once, so a console read in it cannot
            // wait on the test.
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full pipe cannot hold the child
            // forever.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    static string Value(string key)
    {
        // Yields the key's unnamed default value, or null when the key is absent.
        using (var opened = Registry.ClassesRoot.OpenSubKey(key))
        {
            return opened == null ? null : (string)opened.GetValue("");
        }
    }

    static bool Exists(string key)
    {
        using (var opened = Registry.ClassesRoot.OpenSubKey(key))
        {
            return opened != null;
        }
    }

    static void Seed(string key, string value)
    {
        // CreateSubKey also creates missing parent keys; a null value leaves the key with no
        // default value.
        using (var created = Registry.ClassesRoot.CreateSubKey(key))
        {
            if (value != null)
            {
                created.SetValue("", value);
            }
            // Flush writes the key out before Run starts the child.
            created.Flush();
        }
    }

    string Command
    {
        // Expected open command: quoted exe path, then the quoted %1 placeholder.
        get { return "\"" + exe + "\" \"%1\""; }
    }

    [Fact]
    public void RegistersTheDocumentTypes()
    {
        AddJar();
        Assert.Contains("cynotec.jar: started without a document", Run(null));
        foreach (string extension in new[] { ".con", ".cons", ".cynotec", ".xml" })
        {
            Assert.Equal("Cynotec_file", Value(extension));
            Assert.Equal(exe + ",0", Value(extension + @"\DefaultIcon"));
        }
        Assert.Equal(Command, Value(@"Cynotec_file\shell\open\command"));
    }

    [Fact]
    public void KeepsWhatIsRegistered()
    {
        AddJar();
        // An extension already bound to another type must stay bound to it and get no DefaultIcon.
        Seed(".con", "Other.Document");
        // An existing OpenWithList under .xml must receive a Cynotec.exe entry.
        Seed(@".xml\OpenWithList", null);
        // A command pointing at an old exe path is replaced with the current one.
        Seed(@"Cynotec_file\shell\open\command", "\"/old/Cynotec.exe\" \"%1\"");
        Run(null);
        Assert.Equal("Other.Document", Value(".con"));
        Assert.False(Exists(@".con\DefaultIcon"));
        Assert.True(Exists(@".xml\OpenWithList\Cynotec.exe"));
        Assert.Equal(Command, Value(@"Cynotec_file\shell\open\command"));
    }

    [Fact]
    public void OpensTheDocument()
    {
        AddJar();
        string output = Run(null, "my plan.con");
        Assert.Contains("0: my plan.con\n", output);
        Assert.Contains("cynotec.jar: my plan.con\n", output);

        // With two documents, none is passed on, and the jar starts without a document.
        output = Run(null, "a.con", "b.con");
        Assert.Contains("cynotec.jar: started without a document", output);
        Assert.DoesNotContain("cynotec.jar: a.con", output);
    }

    [Fact]
    public void MissingJarIsReportedAndNothingRegistered()
    {
        string output = Run(null);
        Assert.Contains("Verzeichnis:\n" + jar + "\n", output);
        Assert.Contains("Die Cynotec.exe muss im Ausführungsverzeichnis der Cynotec.jar liegen!", output);
        // The registry folder stays empty, so no key was written when the jar is missing.
        Assert.Empty(Directory.GetFileSystemEntries(RegistryPath));
    }

    [Fact]
    public void UnusableRegistryStillStartsTheJar()
    {
        AddJar();
        // A path under /dev/null cannot be a folder, yet the document still reaches the jar.
        Assert.Contains("cynotec.jar: plan.con\n", Run("/dev/null/registry", "plan.con"));
    }

    [Fact]
    public void JarThatCannotStartIsReported()
    {
        // Written anew rather than copied, so the jar is there without its run bit.
        File.WriteAllBytes(jar, File.ReadAllBytes(Path.Combine(Built, "cynotec.jar")));
        string output = Run(null, "plan.con");
        Assert.Contains("Die Cynotec.exe muss im Ausführungsverzeichnis der Cynotec.jar liegen!", output);
        Assert.DoesNotContain("cynotec.jar: plan.con", output);
    }
}
