// Visual Studio's part: compiles an old and a new C# file, prints each member's serialized XML and
// each type's delta. Usage: IdeExample old.cs new.cs
using System;
using System.IO;
using System.Linq;
using GalveTec.Ide.Serialization;
using GalveTec.IdeExample;
using GalveTec.Shared;
using GalveTec.VisualStudio.Services;
using Microsoft.CodeAnalysis.CSharp.Syntax;

var oldFile = new Compiled(File.ReadAllText(args[0]), "Old");
var newFile = new Compiled(File.ReadAllText(args[1]), "New");

foreach (var member in newFile.Tree.GetRoot().DescendantNodes().OfType<MemberDeclarationSyntax>().Where(m => m is not BaseTypeDeclarationSyntax and not BaseNamespaceDeclarationSyntax))
{
    var header = $"== {member.GetType().Name.Replace("DeclarationSyntax", "")} {member.ToString().Split('\n')[0].Trim()}";
    SerializationResult result;
    try
    {
        result = MemberSerializer.SerializeMember(member, newFile.SemanticModel);
    }
    catch (ETSerializationException e)
    {
        // A member the handler table doesn't cover is reported in its place, and the rest go on.
        Console.WriteLine($"{header}: {e.Message}");
        continue;
    }
    Console.WriteLine($"{header}: {result.GetType().Name}");
    switch (result)
    {
        case SerializationResult.MethodOrConstructor method:
            Console.WriteLine($"{method.ContainingTypeName} / {method.MethodIdentifier}\n{method.MethodBody}");
            break;
        case SerializationResult.Property property:
            Console.WriteLine($"get: {property.Get?.MethodBody}\nset: {property.Set?.MethodBody}\ninitializer: {property.Initializer}");
            break;
        case SerializationResult.Field field:
            Console.WriteLine($"initializer: {field.Initializer}");
            break;
    }
}

var document = new DocumentSerializer();
// Nested types too, such as an async method's state machine or a lambda's closure class.
foreach (var type in newFile.Module.GetTypes().Where(t => t.Name != "<Module>"))
{
    var delta = new TypeInfoSerializer(type.FullName, document, type, oldFile.Module.GetType(type.FullName), null);
    Console.WriteLine($"== delta of {type.FullName}\n{delta.Serialize()}");
    foreach (var method in delta.Methods)
        Console.WriteLine(method.Element);
}
Console.WriteLine($"== type table\n{document.SerializeTypeTable()}");
