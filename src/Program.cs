/*
 * Command-line entry point. It reads the JSON configuration, separates source files from .dll
 * references, and then runs rounds. In each round all files are parsed and compiled together, and
 * each file is walked by NamespaceChanger and then MethodSignatureChanger before its queued edits
 * are applied. Rounds repeat while any step asks for another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater
{
    /// <summary>
    /// Command line: CSharpUpdater configuration.json file.cs... [reference.dll...]. Updates the files against the
    /// API of the reference assemblies, writes each changed file back in place and prints its path.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output)
        {
            if (args.Length < 2)
            {
                output.WriteLine("Usage: CSharpUpdater <configuration.json> <file.cs>... [<reference.dll>...]");
                return 1;
            }

            var configuration = JsonSerializer.Deserialize<UpdaterConfiguration>(File.ReadAllText(args[0]));
            var listener = new LogListener(output);
            // Every argument after the configuration that does not end in ".dll" (ignoring case)
            // is treated as a source file, wherever it appears.
            var files = args.Skip(1).Where(arg => !arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToArray();
            // The runtime's trusted platform assemblies plus every .dll argument; Except also
            // drops repeated .dll paths.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(args.Skip(1).Except(files))
                .Select(path => MetadataReference.CreateFromFile(path))
                .ToArray();
            var originals = files.Select(File.ReadAllText).ToArray();
            // A separate copy, so that originals still holds the text as read when files are
            // compared at the end.
            var texts = originals.ToArray();

            bool anotherPass;
            do
            {
                var trees = files.Select((file, i) => CSharpSyntaxTree.ParseText(texts[i], path: file)).ToArray();
                // All files go into one compilation, so symbols in one file resolve against types
                // declared in the others.
                var compilation = CSharpCompilation.Create("CSharpUpdater", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
                anotherPass = false;
                for (var i = 0; i < trees.Length; i++)
                {
                    var context = new CSharpUpdaterContext(listener, configuration, compilation);
                    foreach (var step in new UpdaterASTVisitorBase[] { new NamespaceChanger(context), new MethodSignatureChanger(context) })
                    {
                        step.Visit(trees[i].GetRoot());
                        // One step asking for another round is enough, and the round continues
                        // through the remaining files and steps.
                        anotherPass |= step.RequiresAnotherPass;
                    }
                    // Positions were taken from this tree's text, so the edits must be applied to
                    // the same text.
                    texts[i] = context.UpdateCollector.Apply(trees[i].GetText());
                }
            }
            while (anotherPass);

            for (var i = 0; i < files.Length; i++)
            {
                // Unchanged files are neither written nor printed; the result is still 0.
                if (texts[i] == originals[i])
                    continue;
                File.WriteAllText(files[i], texts[i]);
                output.WriteLine(files[i]);
            }
            return 0;
        }
    }
}
