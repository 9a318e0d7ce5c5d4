/*
 * Registers Windows file associations for a jar-based application and then launches that jar,
 * optionally with one document path. Main runs in one pass. It first checks that cynotec.jar sits
 * beside the running executable. It then adds .con, .cons, .cynotec and .xml under
 * HKEY_CLASSES_ROOT, each pointing at the Cynotec_file type, whenever those extensions are absent,
 * and makes sure Cynotec_file's shell open command runs Cynotec.exe from this directory. Finally
 * it starts the jar. Most registry steps catch and print their own errors so the launch still
 * happens, and the outer catch repeats the launch after any exception that escapes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;

class CynotecFileAssociation
{
    /// <summary>
    /// Entry point; when a document is opened through the registered command, args holds the single
    /// path substituted for the quoted %1 placeholder.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        String thisExeDir;
        System.IO.FileInfo jarFile;
        // keyC is a cursor reassigned as the code walks from an extension or type key down to its
        // subkeys; keyCl holds the child looked up at each level before keyC moves onto it.
        Microsoft.Win32.RegistryKey keyC;
        Microsoft.Win32.RegistryKey keyCl;
        String parameter = "";
        String argline = "";

        // The directory of the running assembly, not the working directory, anchors every path
        // below, so starting the program from elsewhere still finds the jar and registers the
        // right executable path.
        thisExeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        jarFile = new System.IO.FileInfo(System.IO.Path.Combine(thisExeDir, "cynotec.jar"));

        try
        {
            // Registration and launch happen only when cynotec.jar sits in the same directory as
            // this executable; otherwise the user is told so and the window waits for Enter.
            if (jarFile.Exists)
            {
                try
                {
                    // Opening with write access on HKEY_CLASSES_ROOT can throw when the process
                    // lacks the rights; the catch prints the message tagged with the step and
                    // carries on. An extension key that already exists is left untouched, so its
                    // current settings are kept.
                    keyC = Registry.ClassesRoot.OpenSubKey(".con", true);
                    if (keyC == null)
                    {
                        keyC = Registry.ClassesRoot.CreateSubKey(".con");
                        keyC.SetValue(null, @"Cynotec_file");
                        // keyC moves onto the new DefaultIcon subkey, so the value written next
                        // belongs to the icon rather than to the extension.
                        keyC = keyC.CreateSubKey(@"DefaultIcon");
                        // The ",0" suffix selects icon index 0 inside Cynotec.exe.
                        keyC.SetValue("", System.IO.Path.Combine(thisExeDir, "Cynotec.exe,0"));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " __ con");
                }
                try
                 {
                    keyC = Registry.ClassesRoot.OpenSubKey(".cons", true);
                    if (keyC == null)
                    {
                        keyC = Registry.ClassesRoot.CreateSubKey(".cons");
                        keyC.SetValue(null, @"Cynotec_file");
                        keyC = keyC.CreateSubKey(@"DefaultIcon");
                        keyC.SetValue("", System.IO.Path.Combine(thisExeDir, "Cynotec.exe,0"));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " __ cons");
                }
                try
                {
                    keyC = Registry.ClassesRoot.OpenSubKey(".cynotec", true);
                    if (keyC == null)
                    {
                        keyC = Registry.ClassesRoot.CreateSubKey(".cynotec");
                        keyC.SetValue(null, @"Cynotec_file");
                        keyC = keyC.CreateSubKey(@"DefaultIcon");
                        keyC.SetValue("", System.IO.Path.Combine(thisExeDir, "Cynotec.exe,0"));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " __ xml");
                }
                // Unlike the other extensions, this block has no try of its own: an exception here
                // jumps to the outer catch, which skips the Cynotec_file registration below but
                // still starts the jar.
                keyC = Registry.ClassesRoot.OpenSubKey(".xml", true);
                if (keyC == null)
                {
                    keyC = Registry.ClassesRoot.CreateSubKey(".xml");
                    keyC.SetValue(null, @"Cynotec_file");
                    keyC = keyC.CreateSubKey(@"DefaultIcon");
                    keyC.SetValue("", System.IO.Path.Combine(thisExeDir, "Cynotec.exe,0"));
                }
                // If .xml was absent and just created, keyC now points at its DefaultIcon subkey;
                // if .xml already existed, it points at the .xml key itself.
                try
                {
                    // OpenWithList is opened under whatever key keyC currently holds, and
                    // Cynotec.exe is added only when that subkey already exists.
                    keyC = keyC.OpenSubKey("OpenWithList", true);
                    if (keyC != null)
                    {
                        keyC.CreateSubKey("Cynotec.exe");
                    }
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message + " __ OWL");
                }

                try
                {
                    // Both branches end by writing the command value, so the stored executable
                    // path is refreshed on every run, even when Cynotec_file already exists.
                    keyC = Registry.ClassesRoot.OpenSubKey("Cynotec_file", true);
                    if (keyC == null)
                    {
                        // A new Cynotec_file type gets the chain shell, open, command created in
                        // one pass, with keyC stepping down one level per call.
                        keyC = Registry.ClassesRoot.CreateSubKey("Cynotec_file");
                        keyC = keyC.CreateSubKey(@"shell");
                        keyC = keyC.CreateSubKey(@"open");
                        keyC = keyC.CreateSubKey(@"command");

                        // "%1" is quoted so a document path containing spaces reaches Cynotec.exe
                        // as one argument.
                        keyC.SetValue(
                           null,
                           "\"" + System.IO.Path.Combine(thisExeDir, "Cynotec.exe") + "\" \"%1\"");
                    }
                    else
                    {
                        // For an existing type, shell, open and command are walked one level at a
                        // time, reusing each subkey that exists and creating only the missing
                        // ones, so nothing already under Cynotec_file is removed.
                        keyCl = keyC.OpenSubKey("shell", true);
                        if (keyCl == null)
                        {
                            keyCl = keyC.CreateSubKey(@"shell");
                        }
                        keyC = keyCl;
                        keyCl = keyC.OpenSubKey("open", true);
                        if (keyCl == null)
                        {
                            keyCl = keyC.CreateSubKey(@"open");
                        }
                        keyC = keyCl;
                        keyCl = keyC.OpenSubKey("command", true);
                        if (keyCl == null)
                        {
                            keyCl = keyC.CreateSubKey(@"command");
                        }
                        keyC = keyCl;

                        keyC.SetValue(
                            null,
                            "\"" + System.IO.Path.Combine(thisExeDir, "Cynotec.exe") + "\" \"%1\"");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " __ Cynotec_File");
                }


                // Only exactly one argument is forwarded. With args = {"C:\x y.con"} the console
                // shows "0: C:\x y.con" and the jar receives "\"C:\x y.con\"". Zero arguments, or
                // two or more, leave parameter empty, so the jar starts with no arguments.
                parameter = "";
                if (args.Length == 1)
                {
                    parameter = args[0];
                }

                if (parameter.Length > 0)
                {
                    argline = "";
                    for (int i = 0; i < args.Length; i++)
                    {
                        argline += i + ": " + args[i] + "\n";
                    }
                    Console.WriteLine(argline);

                    // The path is quoted again so spaces survive. Process.Start is given the jar
                    // itself rather than a Java executable, so starting it goes through the
                    // system's handling of .jar files.
                    Process.Start(System.IO.Path.Combine(thisExeDir, "cynotec.jar"), "\"" + parameter + "\"");
                }
                else
                {
                    Process.Start(System.IO.Path.Combine(thisExeDir, "cynotec.jar"));

                }
            }
            else
            {
                // The checked path is printed in full so the user can see which directory was
                // searched for the jar.
                Console.WriteLine("Verzeichnis:");
                Console.WriteLine(jarFile.FullName);
                Console.WriteLine("Die Cynotec.exe muss im Ausführungsverzeichnis der Cynotec.jar liegen!");
                Console.WriteLine("Drücken Sie die Eingabetaste um das Fenster zu schliessen");
                Console.ReadLine();
            }


        }
        catch (Exception e)
        {
            // Reached when an exception escapes the try, for example from the .xml block or from
            // Process.Start. After printing it, the same argument handling and launch run once
            // more, so a registry failure does not stop the jar from starting.
            Console.WriteLine(e.Message);
            try
            {
                parameter = "";
                if (args.Length == 1)
                {
                    parameter = args[0];
                }

                if (parameter.Length > 0)
                {
                    argline = "";
                    for (int i = 0; i < args.Length; i++)
                    {
                        argline += i + ": " + args[i] + "\n";
                    }
                    Console.WriteLine(argline);

                    Process.Start(System.IO.Path.Combine(thisExeDir, "cynotec.jar"), "\"" + parameter + "\"");
                }
                else
                {
                    Process.Start(System.IO.Path.Combine(thisExeDir, "cynotec.jar"));

                }
            }
            catch (Exception ex)
            {
                // Anwendung konnte nicht gestartet werden
                Console.WriteLine(ex.Message);
                // A failed second launch ends here; the notice about where Cynotec.exe must sit is
                // shown, and ReadLine keeps the console open until Enter.
                Console.WriteLine("Die Cynotec.exe muss im Ausführungsverzeichnis der Cynotec.jar liegen!");
                Console.WriteLine("Drücken Sie die Eingabetaste um das Fenster zu schliessen");
                Console.ReadLine();
            }
        }
    } //main
}
