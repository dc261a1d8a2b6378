using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace CSharpUpdater.Tests
{
    /// <summary>
    /// A temporary folder with an API assembly built from source, a configuration and the files to update, run
    /// through the program.
    /// </summary>
    class Workspace
    {
        readonly string folder = Directory.CreateTempSubdirectory("csharp-updater-").FullName;
        readonly string apiPath;

        public Workspace(string apiSource, string configuration)
        {
            apiPath = Path.Combine(folder, "Api.dll");
            var result = Compile("Api", apiSource).Emit(apiPath);
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            File.WriteAllText(Path.Combine(folder, "config.json"), configuration);
        }

        public string Output { get; private set; }

        /// <summary>
        /// Writes the sources as File0.cs, File1.cs... and runs the program on them; returns their updated texts.
        /// </summary>
        public string[] Run(params string[] sources)
        {
            var files = sources.Select((source, i) => Path.Combine(folder, "File" + i + ".cs")).ToArray();
            for (var i = 0; i < files.Length; i++)
                File.WriteAllText(files[i], sources[i]);

            var output = new StringWriter();
            Assert.Equal(0, Program.Run(new[] { Path.Combine(folder, "config.json") }.Concat(files).Append(apiPath).ToArray(), output));
            Output = output.ToString();
            return files.Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// The errors of compiling the sources against the API assembly.
        /// </summary>
        public string Errors(params string[] sources)
        {
            var errors = Compile("Check", sources).AddReferences(MetadataReference.CreateFromFile(apiPath))
                .GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
            return string.Join("\n", errors);
        }

        static CSharpCompilation Compile(string name, params string[] sources)
        {
            var framework = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Select(path => MetadataReference.CreateFromFile(path));
            return CSharpCompilation.Create(name, sources.Select(source => CSharpSyntaxTree.ParseText(source)), framework,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        }
    }
}
