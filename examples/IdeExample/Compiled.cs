/*
 * Compiles one C# source into a library in memory with Roslyn and keeps its syntax tree and
 * semantic model. It then reads the emitted image back with Cecil, so both views describe the same
 * compilation.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;

namespace GalveTec.IdeExample
{
    /// <summary>
    /// Visual Studio's part: one C# file compiled with Roslyn, with its semantic model and the
    /// compiled module read by Cecil.
    /// </summary>
    public class Compiled
    {
        public SyntaxTree Tree { get; }
        public SemanticModel SemanticModel { get; }
        public ModuleDefinition Module { get; }

        public Compiled(string source, string assemblyName)
        {
            Tree = CSharpSyntaxTree.ParseText(source);
            // References every assembly of the running runtime, so the source can use the
            // framework's types without listing them.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create(assemblyName, new[] { Tree }, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            SemanticModel = compilation.GetSemanticModel(Tree);

            var image = new MemoryStream();
            var result = compilation.Emit(image);
            // Only error diagnostics go into the message, one per line; warnings never stop the
            // compile.
            if (!result.Success)
                throw new InvalidOperationException(string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
            // Rewinds the stream that Emit wrote to, so Cecil reads the image from its start.
            image.Position = 0;
            Module = ModuleDefinition.ReadModule(image);
        }
    }
}
