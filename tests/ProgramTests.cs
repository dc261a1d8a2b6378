/*
 * Runs the program end to end on a copy of the example folder, then checks that Game.cs was
 * rewritten, that Api.cs was left unchanged, and that only the changed file's path was printed.
 */
using System;
using System.IO;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UpdatesTheExampleInPlaceAndPrintsTheChangedFile()
        {
            // Climbs from the test output folder back to the repository's example folder.
            var example = Path.Combine(AppContext.BaseDirectory, "../../../../example");
            var folder = Directory.CreateTempSubdirectory("csharp-updater-").FullName;
            foreach (var name in new[] { "config.json", "Api.cs", "Game.cs" })
                File.Copy(Path.Combine(example, name), Path.Combine(folder, name));
            var api = File.ReadAllText(Path.Combine(folder, "Api.cs"));
            var output = new StringWriter();

            // Api.cs is passed as a source file rather than a .dll, so it is compiled alongside
            // Game.cs and is also visited by the steps.
            Program.Run(new[] { Path.Combine(folder, "config.json"), Path.Combine(folder, "Game.cs"), Path.Combine(folder, "Api.cs") }, output);

            var game = File.ReadAllText(Path.Combine(folder, "Game.cs"));
            Assert.DoesNotContain("Old.Ns", game);
            Assert.Contains("New.Ns.Foo foo = New.Ns.Foo.Create();", game);
            Assert.Contains("var draw_13_24 = Next(); canvas.Draw(3);", game);
            Assert.Equal(api, File.ReadAllText(Path.Combine(folder, "Api.cs")));
            Assert.Equal(Path.Combine(folder, "Game.cs") + Environment.NewLine, output.ToString());
        }
    }
}
