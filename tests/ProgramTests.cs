/*
 * Runs the built VSControl.exe under mono as a child process in a chosen working folder and checks
 * the text it writes to standard output. Each test instance gets its own temporary folder, which
 * Dispose deletes, and writes source files there before the run. One test instead uses a solution
 * tree under the repository root. The program path is derived from the test assembly's own output
 * folder, so both projects must be built in the same configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSControl.Tests
{
    // Each test runs the built program under mono, with the Visual Studio stand-in, and reads what it prints.
    public class ProgramTests : IDisposable
    {
        // The tests run from tests/bin/<Configuration>/net10.0/, the program from src/bin/<Configuration>/net48/.
        private static readonly string root = Path.GetFullPath(AppContext.BaseDirectory + "../../../..");
        /// <summary>
        /// Swaps tests/bin for src/bin and net10.0 for net48 in the base directory, so
        /// .../tests/bin/Debug/net10.0/ becomes .../src/bin/Debug/net48/VSControl.exe; the match
        /// needs forward slashes.
        /// </summary>
        private static readonly string exe = AppContext.BaseDirectory.Replace("tests/bin", "src/bin").Replace("net10.0", "net48") + "VSControl.exe";

        /// <summary>
        /// xUnit creates a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string myFolder = Directory.CreateTempSubdirectory("vscontrol").FullName;

        public void Dispose()
        {
            Directory.Delete(myFolder, true);
        }

        private static string Run(string aWorkingFolder, params string[] aArgs)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", [exe, .. aArgs])
            {
                WorkingDirectory = aWorkingFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The expected German messages contain umlauts, so mono must write UTF-8.
            start.Environment["LANG"] = "C.UTF-8";
            using Process process = Process.Start(start)!;
            // Closing input lets any read in the program hit end of input instead of blocking the
            // test.
            process.StandardInput.Close();
            // Reading all output before waiting keeps a full pipe buffer from stalling the child.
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
            // Only a prefix is checked because the exception text follows.
            Assert.StartsWith("Fehler beim Zugriff auf die vorhandene Visual Studio-Instanz: ", Run(myFolder, "Missing.cpp", "1"));
        }

        [Fact]
        public void SelectsThePrototypeLineOfTheOperationWhenTheDocumentOpens()
        {
            string solution = Path.Combine(root, "stubs/Solution");
            string header = Path.Combine(solution, "IOPI/Header Files/IIOPointMGR.h");

            Assert.Equal("[Visual Studio] opened " + header + "\n"
                + "Dokument geöffnet: " + header + "\n"
                + "[Visual Studio] caret at line 8, column 21\n"
                + "[Visual Studio] selected line 8:         virtual int getIOPoint(int aIndex) = 0;\n"
                + "[Visual Studio] main window shown\n[Visual Studio] main window activated\n"
                + "[Visual Studio] caret at line 5, column 9\n"
                + "Drücken Sie eine beliebige Taste zum Beenden...\n", Run(solution, header, "40"));
        }

        [Theory]
        [InlineData("IOPI/Header Files", "int other();", "Could not find Operation getIOPoint\n")]
        [InlineData("IOPI", "int getIOPoint();", "[Visual Studio] DocumentOpened handler failed: NullReferenceException")]
        public void TheOperationIsFoundOnlyInTheHeaderOneFolderBelowTheProject(string aFolder, string aDeclaration, string aExpected)
        {
            // In "IOPI/Header Files" the header lacks getIOPoint and the program reports it;
            // directly in "IOPI" even a matching declaration makes the handler throw.
            string header = Path.Combine(myFolder, aFolder, "IIOPointMGR.h");
            Directory.CreateDirectory(Path.GetDirectoryName(header)!);
            File.WriteAllText(header, "namespace IOPI\n{\n    " + aDeclaration + "\n}\n");

            string output = Run(myFolder, header, "1");

            Assert.Contains(aExpected, output);
            Assert.DoesNotContain("selected line", output);
        }
    }
}
