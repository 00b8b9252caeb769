using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace VSControl.Tests
{
    /// <summary>
    /// Runs the built VSControl.exe under mono, with the Visual Studio stand-in, and reads what it prints.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // The tests run from tests/bin/<Configuration>/net10.0/; the program is built beside them.
        private static readonly string testFolder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        private static readonly string root = Path.GetFullPath(Path.Combine(testFolder, "../../../.."));
        private static readonly string exe = Path.Combine(root, "src/bin", Path.GetFileName(Path.GetDirectoryName(testFolder)!), "net48/VSControl.exe");

        private readonly string myFolder = Directory.CreateTempSubdirectory("vscontrol").FullName;

        public void Dispose()
        {
            Directory.Delete(myFolder, true);
        }

        private static string Run(string aWorkingFolder, params string[] aArgs)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                WorkingDirectory = aWorkingFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["LANG"] = "C.UTF-8";
            start.ArgumentList.Add(exe);
            foreach (string arg in aArgs)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start)!;
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void OpensTheDocumentAndMovesTheCaretToTheOffset()
        {
            string path = Path.Combine(myFolder, "Sample.cpp");
            File.WriteAllText(path, "int a;\nint b = 2;\n");

            string output = Run(myFolder, "Sample.cpp", "11");

            Assert.Contains("[Visual Studio] opened " + path + "\n", output);
            Assert.Contains("[Visual Studio] main window shown\n[Visual Studio] main window activated\n[Visual Studio] caret at line 2, column 4\n", output);
            Assert.EndsWith("Drücken Sie eine beliebige Taste zum Beenden...\n", output);
        }

        [Fact]
        public void TooFewArgumentsAreNamed()
        {
            Assert.Equal("wrong args count: 1\n", Run(myFolder, "Sample.cpp"));
        }

        [Fact]
        public void AMissingFileIsReportedByTheCatch()
        {
            string output = Run(myFolder, "Missing.cpp", "1");

            Assert.StartsWith("Fehler beim Zugriff auf die vorhandene Visual Studio-Instanz: ", output);
            Assert.DoesNotContain("caret", output);
            Assert.EndsWith("Drücken Sie eine beliebige Taste zum Beenden...\n", output);
        }
    }
}
