/*
 * Tests the built command-line program end to end by running it as a separate dotnet process
 * against a temporary Java source file and jar. Each test writes a source with or without a
 * VERSION constant and a jar with one entry and an old archive comment, runs the program, then
 * reopens the jar to check its comment. The helpers and the test arguments share the fixed names
 * Plugin.java and plugin.jar inside one temp folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AppendVersionToJarCommentField.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // A jar with one entry and an old comment, as a build leaves it.
        private string WriteJar(string comment)
        {
            string jar = Path.Combine(dir, "plugin.jar");
            using (var zip = ZipFile.Open(jar, ZipArchiveMode.Create))
            {
                zip.Comment = comment;
                using (var sw = new StreamWriter(zip.CreateEntry("plugin.yml").Open()))
                {
                    sw.Write("name: Plugin");
                }
            }
            return jar;
        }

        private string WriteSource(string versionLine)
        {
            string plugin = Path.Combine(dir, "Plugin.java");
            File.WriteAllText(plugin, "public class Plugin\n{\n" + versionLine + "\n}\n");
            return plugin;
        }

        // Starts the built program in the temp folder as a user would and returns its standard error.
        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardError = true };
            // Loads the program's dll from the test output folder, so the program must be built
            // there with the tests.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AppendVersionToJarCommentField.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(start))
            {
                // Standard error is read to the end before waiting for exit, so a full pipe buffer
                // cannot block the child process.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return error;
            }
        }

        private static string CommentOf(string jar)
        {
            using (var zip = ZipFile.OpenRead(jar))
            {
                using (var sr = new StreamReader(zip.GetEntry("plugin.yml").Open()))
                {
                    // Checking the entry on every read also proves the program rewrote only the
                    // comment.
                    Assert.Equal("name: Plugin", sr.ReadToEnd());
                }
                return zip.Comment;
            }
        }

        [Fact]
        public void StampsVersionOverLongerComment()
        {
            string plugin = WriteSource("    private static final String VERSION = \"1.2.3\";");
            string jar = WriteJar("an older and much longer comment");
            Run(plugin, jar);
            Assert.Equal("1.2.3", CommentOf(jar));
            // The rest of the old comment is cut off, so the version ends the file.
            Assert.EndsWith("1.2.3", File.ReadAllText(jar));
        }

        [Fact]
        public void SourceWithoutVersionLeavesEmptyComment()
        {
            string plugin = WriteSource("    private static final String NAME = \"Plugin\";");
            string jar = WriteJar("0.9");
            Run(plugin, jar);
            // With no VERSION line the old "0.9" is replaced by an empty comment rather than kept.
            Assert.Equal("", CommentOf(jar));
        }

        /// <summary>
        /// The first value is the expected message and the rest become args. A single argument
        /// triggers the count error. Otherwise, the first missing file named is reported.
        /// </summary>
        [Theory]
        [InlineData("Incorrect number of arguments supplied", "plugin.jar")]
        [InlineData("'Missing.java' does not exist", "Missing.java", "plugin.jar")]
        [InlineData("'missing.jar' does not exist", "Plugin.java", "missing.jar")]
        public void RefusesBadInput(string message, params string[] args)
        {
            WriteSource("    private static final String VERSION = \"1.2.3\";");
            string jar = WriteJar("0.9");
            byte[] before = File.ReadAllBytes(jar);
            string error = Run(args);
            Assert.Contains(message + "\r\nPress any key...", error);
            // A refused run must leave the jar byte for byte unchanged.
            Assert.Equal(before, File.ReadAllBytes(jar));
        }
    }
}
