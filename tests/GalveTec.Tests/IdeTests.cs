using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalveTec.IdeExample;
using GalveTec.Ide.Serialization;
using GalveTec.Infrastructure;
using GalveTec.Ide.Infrastructure;
using GalveTec.Shared;
using GalveTec.VisualStudio.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace GalveTec.Tests
{
    public class IdeTests
    {
        const string Everything = @"
using System;
using System.Collections.Generic;
using System.IO;
namespace Sample
{
    public enum Color { Red = 1, Green = 2 }
    public struct Money
    {
        public int Cents;
        public Money(int cents) { Cents = cents; }
        public static Money operator +(Money a, Money b) => new Money(a.Cents + b.Cents);
        public static bool operator ==(Money a, Money b) => a.Cents == b.Cents;
        public static bool operator !=(Money a, Money b) => !(a == b);
        public override bool Equals(object o) => o is Money m && m == this;
        public override int GetHashCode() => Cents;
    }
    public class Point { public int X, Y; public void Deconstruct(out int x, out int y) { x = X; y = Y; } }
    public static class Extensions { public static int Twice(this int value) => value * 2; }
    public class Everything
    {
        public event EventHandler Changed;
        int _total;
        string _name;
        void OnChanged(object sender, EventArgs e) { _total++; }
        public int Run(int[] numbers, object input, List<int> list)
        {
            int sum = 0, count;
            count = 0;
            for (int i = 0; i < numbers.Length; i++) { if (i == 1) continue; if (i > 5) break; sum += numbers[i]; }
            foreach (var n in list) sum -= n;
            while (sum > 100) sum /= 2;
            do { count++; } while (count < 3);
            switch (sum % 3) { case 0: sum *= 2; break; case 1: sum %= 5; break; default: sum <<= 1; break; }
            try { sum = sum + 1; } catch (OverflowException ex) when (ex.Message != null) { sum = 0; } finally { count--; }
            using (var reader = new StringReader(""x"")) { _name = reader.ReadLine(); }
            lock (this) { _total = sum; }
            Func<int, int> twice = x => x * 2;
            Func<int, int, int> add = (a, b) => a + b;
            var point = new Point { X = 1, Y = 2 };
            var more = new List<int> { 1, 2 };
            var text = $""{sum} and {count}"";
            if (input is string s && s.Length > 0) sum += s.Length;
            if (point is (var px, var py)) sum += px + py;
            var (first, second) = (1, ""two"");
            Changed += OnChanged;
            Changed -= OnChanged;
            Changed += (o, e) => sum++;
            Changed?.Invoke(this, EventArgs.Empty);
            var length = _name?.Length ?? 0;
            var d = (double)sum;
            var isText = input is string;
            var asText = input as string;
            var money = new Money(1) + new Money(2);
            var same = money == new Money(3);
            var color = Color.Red | Color.Green;
            sum &= 7; sum |= 8; sum ^= 1; sum >>= 1;
            --sum; ++count; count--;
            sum = -sum; sum = +sum;
            var flag = !same && (isText || sum >= 0) && sum <= 10 && sum < 11 && sum != 12;
            long shifted = 1L << 2 >> 1;
            var arrays = new int[2].Length + new[] { 1, 2 }.Length + new int[] { 3 }[0];
            ;
            return Local(twice(add(sum, length))) + (flag ? 1 : 0) + (int)color + text.Length + second.Length + 'c' + (int)shifted + default(int) + sum.Twice() + arrays;
            int Local(int v) => v + first;
        }
    }
}";

        static SerializationResult SerializeMember(Compiled compiled, string name) =>
            MemberSerializer.SerializeMember(compiled.Tree.GetRoot().DescendantNodes().OfType<MemberDeclarationSyntax>()
                .First(m => compiled.SemanticModel.GetDeclaredSymbol(m is BaseFieldDeclarationSyntax f ? f.Declaration.Variables[0] : m)?.Name == name), compiled.SemanticModel);

        static XElement MethodBody(string source, string name) =>
            ((SerializationResult.MethodOrConstructor)SerializeMember(new Compiled(source, "Sample"), name)).MethodBody;

        [Fact]
        public void MethodUsingEveryRegisteredKindSerializes()
        {
            var result = (SerializationResult.MethodOrConstructor)SerializeMember(new Compiled(Everything, "Sample"), "Run");

            Assert.Equal("Sample.Everything", result.ContainingTypeName);
            Assert.Equal("Run System.Int32[] System.Object System.Collections.Generic.List`1[System.Int32]", result.MethodIdentifier);
            Assert.Equal("Lambda", result.MethodBody.Name.LocalName);
            var expected = new[] {
                "For", "Foreach", "While", "Do", "Switch", "SwitchCase", "DefaultSwitchCase", "TryCatchFinally", "MakeCatchBlock", "TryFinally",
                "Lambda", "MemberInit", "ListInit", "NewArrayBounds", "NewArrayInit", "IsPattern", "DeclarationPattern", "RecursivePattern",
                "SubscribeEvent", "UnsubscribeEvent", "Coalesce", "Condition", "Convert", "TypeIs", "TypeAs", "Invoke", "Call", "New",
                "AddAssign", "SubtractAssign", "MultiplyAssign", "DivideAssign", "ModuloAssign", "AndAssign", "OrAssign", "ExclusiveOrAssign",
                "LeftShiftAssign", "RightShiftAssign", "PreIncrementAssign", "PreDecrementAssign", "PostIncrementAssign", "PostDecrementAssign",
                "Negate", "UnaryPlus", "Not", "AndAlso", "OrElse", "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan",
                "GreaterThanOrEqual", "Add", "Multiply", "Modulo", "LeftShift", "RightShift", "Or", "Default", "Empty", "Return", "IfThen",
                "Break", "Continue", "Field", "PropertyInfo", "ArrayAccess", "MakeMemberAccess", "Block" };
            Assert.Equal("", string.Join(" ", expected.Where(name => !result.MethodBody.DescendantsAndSelf(name).Any())));
        }

        [Fact]
        public void OperatorsCarryTheirMethodOrConvertTheirOperands()
        {
            var body = MethodBody(Everything, "Run");

            // User-defined operators carry their method; a bool-returning one a nullable flag first.
            Assert.Contains(body.Descendants("Add"), e => e.Elements().Last().Name == "MethodInfo" && e.Elements().Last().Value.Contains("op_Addition"));
            Assert.Contains(body.Descendants("Equal"), e => e.Elements().Count() == 4 && e.Elements().ElementAt(2).Value == "SystemBooleanfalse");
            // A built-in enum operator works on the underlying type and converts the result back.
            var enumOr = body.Descendants("Or").Single();
            Assert.Equal("Color", enumOr.Parent.Elements().Last().Elements("S").Last().Value);
            Assert.All(enumOr.Elements(), operand => Assert.Equal("Int32", operand.Elements().Last().Elements("S").Last().Value));
            // An int operand of a long operator is converted to long.
            var shift = body.Descendants("RightShift").Single().Elements().First();
            Assert.Equal("LeftShift", shift.Name);
            // An extension method is called statically with its receiver as the first argument.
            var twice = body.Descendants("Call").Single(c => c.Elements("MethodInfo").Any(m => m.Value.Contains("Twice")));
            Assert.Equal("Null", twice.Elements().First().Name);
            Assert.Equal("sum", twice.Elements("Array").Single().Elements("Parameter").Single().Elements("S").Single().Value);
            // A local function is assigned before the statements that call it.
            var block = body.Element("Block");
            Assert.Equal("Local", block.Elements().ElementAt(1).Elements().First().Elements("S").Single().Value);
        }

        [Fact]
        public void UnsupportedSyntaxFailsWithTheNodeThatFailed()
        {
            var error = Assert.Throws<ETSerializationException>(() => MethodBody("class A { int M(int x) => x switch { _ => checked(x + 1) }; }", "M"));
            Assert.Equal("x switch { _ => checked(x + 1) }", error.SyntaxNode.ToString());
        }

        [Fact]
        public void ExpressionsTypedByTheirTargetSerialize()
        {
            var body = MethodBody(@"
using System;
class A {
    int Twice(int x) => x * 2;
    void G(out int a) { a = 1; }
    void M() { int[] a = { 1, 2 }; _ = Twice(1); G(out _); Func<int, int> f = Twice; var g = new Func<int, int>(Twice); }
}", "M");

            // A bare array initializer takes its element type from the array it is assigned to.
            Assert.Equal("Int32", body.Descendants("NewArrayInit").Single().Element("Type").Elements("S").Last().Value);
            // Each discard is its own temporary.
            var discards = body.Descendants("Parameter").Select(p => p.Element("S").Value).Where(n => n.StartsWith("$__discard$")).ToArray();
            Assert.Equal(2, discards.Distinct().Count());
            // A method group converted to a delegate is created as `new Func<int, int>(Twice)` is.
            var delegates = body.Descendants("NewDelegate").ToArray();
            Assert.Equal(2, delegates.Length);
            Assert.True(XNode.DeepEquals(delegates[0], delegates[1]));
        }

        [Fact]
        public void TypeParameterEndsAtItsOpenGenericType()
        {
            var compiled = new Compiled("class Box<T> { public T Value; }", "Sample");
            var field = (SerializationResult.Field)SerializeMember(compiled, "Value");

            var parent = field.FieldType.Element("Type");
            Assert.Equal("T", field.FieldType.Elements("S").Single().Value);
            Assert.Equal("Box`1", parent.Elements("S").Last().Value);
            Assert.Empty(parent.Elements("Type"));

            // A constructed runtime type is written as its Roslyn symbol is.
            var compilation = compiled.SemanticModel.Compilation;
            var listOfInt = compilation.GetTypeByMetadataName("System.Collections.Generic.List`1").Construct(compilation.GetSpecialType(SpecialType.System_Int32));
            Assert.True(XNode.DeepEquals(Serialize.Type(listOfInt), Serialize.Type(typeof(System.Collections.Generic.List<int>))));
        }

        [Fact]
        public void LockAndUsingDeclareTheirTemporariesAndFindDispose()
        {
            var body = MethodBody(@"
using System;
using System.Collections.Generic;
class Handle : IDisposable { void IDisposable.Dispose() { } }
class A { object _gate; int _n; void M(IEnumerator<int> e) { lock (_gate) { _n++; } using (e) { } using (var h = new Handle()) { } } }", "M");

            // The lock's temporaries are the block's variables, and Monitor gets its arguments as an array.
            var lockBlock = body.Descendants("Block").Single(b => b.Element("TryFinally")?.Descendants("MethodInfo").Any(m => m.Value.Contains("Monitor")) == true);
            var declared = lockBlock.Element("Array").Elements("Parameter").Select(p => p.Element("S").Value);
            Assert.Equal(new[] { "__lockObj$", "__lockWasTaken$" }, declared.Select(n => n.Substring(0, n.IndexOf('$') + 1)));
            Assert.All(lockBlock.Descendants("Call"), call => Assert.Equal("Array", call.Elements().Last().Name));

            // An interface deriving IDisposable and an explicit implementation are disposed through IDisposable.
            var disposed = body.Descendants("MethodInfo").Where(m => m.Nodes().OfType<XText>().Single().Value == "Dispose").Select(m => m.Element("Type").Elements("S").Last().Value);
            Assert.Equal(new[] { "IDisposable", "IDisposable" }, disposed);
        }

        [Fact]
        public void InterpolatedStringAndStructInitializerMeanWhatTheSourceMeans()
        {
            var body = MethodBody(@"
struct Money { public int Cents; }
class A { object M(double p, int n) => $""a\tb {{{p:F2}}} [{n,5}]\n"" + new Money { Cents = 5 }.Cents; }", "M");

            // The format string gives what the interpolated string gives.
            var format = body.Descendants("Constant").Select(c => c.Element("Value")).First(v => v?.Element("S")?.Value.StartsWith("a") == true).Element("S").Value;
            Assert.Equal($"a\tb {{{3.14159:F2}}} [{7,5}]\n", string.Format(format, 3.14159, 7));
            // A struct with no argument list is created without naming its implicit constructor.
            var created = body.Descendants("MemberInit").Single().Element("New");
            Assert.Empty(created.Elements("ConstructorInfo"));
        }

        [Fact]
        public void UsingDeclarationsDisposeAfterTheRestOfTheirBlockLatestFirst()
        {
            var block = MethodBody(@"
using System.IO;
class A { void M() { using var s = new MemoryStream(); using Stream t = null, u = new MemoryStream(); s.WriteByte(1); } }", "M").Element("Block");

            string Name(XElement parameter) => parameter.Element("S").Value;
            var outer = block.Element("TryFinally");
            var inner = outer.Element("Block").Element("TryFinally");
            Assert.Equal("WriteByte", inner.Elements().First().Element("Call").Element("MethodInfo").Nodes().OfType<XText>().Single().Value);
            Assert.Equal(new[] { "u", "t" }, inner.Elements().Last().Elements("IfThen").Select(d => Name(d.Element("Call").Element("Parameter"))));
            Assert.Equal("s", Name(outer.Elements().Last().Element("IfThen").Element("NotEqual").Element("Parameter")));
        }

        [Fact]
        public void NullableReceiverAndIndexerInitializerKeepTheirOperands()
        {
            var body = MethodBody(@"
using System.Collections.Generic;
class A { object M(int? n) => n?.ToString() + new Dictionary<string, int> { [""a""] = 1 }.Count; }", "M");

            // `n?.ToString()` tests HasValue and calls ToString on Value.
            var condition = body.Descendants("Condition").Single();
            Assert.Equal("HasValue", condition.Element("Property").Elements("S").Last().Value);
            Assert.Equal("Value", condition.Element("Call").Element("Property").Elements("S").Last().Value);
            // The indexer entry is assigned with its key on the new dictionary.
            var entry = body.Descendants("Assign").Select(a => a.Element("Property")).Single(p => p != null);
            Assert.Equal("Item", entry.Elements("S").Last().Value);
            Assert.Equal("a", entry.Element("Array").Element("Constant").Element("Value").Element("S").Value);
        }

        [Fact]
        public void IdeExampleReportsUnsupportedMembersAndShowsNestedTypes()
        {
            var oldPath = Path.GetTempFileName();
            var newPath = Path.GetTempFileName();
            File.WriteAllText(oldPath, "class A { int F() => 1; }");
            File.WriteAllText(newPath, "using System.Threading.Tasks; class A { int S(int x) => x switch { _ => 1 }; int F() => 2; async Task L() => await Task.Yield(); }");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try {
                typeof(Compiled).Assembly.EntryPoint.Invoke(null, new object[] { new[] { oldPath, newPath } });
            } finally {
                Console.SetOut(console);
            }

            Assert.Contains("int S(int x) => x switch { _ => 1 };: Unsupported syntax SwitchExpression", output.ToString());
            Assert.Contains("== Method int F() => 2;: MethodOrConstructor", output.ToString());
            Assert.Matches(@"== delta of A/<L>d__\d+\s+<TypeInfo Name=""A/&lt;L&gt;d__\d+"" IsAsyncStateMachine=""true""", output.ToString());
        }

        [Fact]
        public void PropertiesAndFieldsGiveTheirAccessorsAndInitializers()
        {
            var compiled = new Compiled("class A { int _a; int F = 3; int A1 { get { return _a; } set { _a = value; } } int B { get; set; } = 5; int C => _a * 2; }", "Sample");

            var full = (SerializationResult.Property)SerializeMember(compiled, "A1");
            Assert.Equal("get_A1 ", full.Get.MethodIdentifier);
            Assert.Equal("set_A1 System.Int32", full.Set.MethodIdentifier);
            Assert.Equal("value", full.Set.MethodBody.Element("Array").Element("Parameter").Element("S").Value);
            Assert.NotNull(full.Get.MethodBody.Descendants("Return").Single());
            Assert.Null(full.Initializer);

            var auto = (SerializationResult.Property)SerializeMember(compiled, "B");
            Assert.Null(auto.Get);
            Assert.Null(auto.Set);
            Assert.Equal("SystemInt325", auto.Initializer.Value);

            var arrow = (SerializationResult.Property)SerializeMember(compiled, "C");
            Assert.Equal("Multiply", arrow.Get.MethodBody.Elements().ElementAt(1).Name);
            Assert.Null(arrow.Set);

            var field = (SerializationResult.Field)SerializeMember(compiled, "F");
            Assert.Equal("F", field.FieldName);
            Assert.Equal("SystemInt323", field.Initializer.Value);
        }

        [Fact]
        public void GeneratedGenericAndAbstractMembersAreIgnored()
        {
            var compiled = new Compiled(@"
abstract class A {
    T Id<T>(T t) => t;
    public abstract void Abstract();
    [System.CodeDom.Compiler.GeneratedCode(""tool"", ""1"")] void Generated() { }
    event System.Action E;
    A() { }
}
class G<T> { void M() { } }", "Sample");

            foreach (var name in new[] { "Id", "Abstract", "Generated", "E", "M" })
                Assert.IsType<SerializationResult.EmptyOrIgnored>(SerializeMember(compiled, name));
            Assert.IsType<SerializationResult.MethodOrConstructor>(SerializeMember(compiled, ".ctor"));
        }

        [Fact]
        public void RoslynAndCecilMethodIdentifiersAgree()
        {
            var compiled = new Compiled(@"
using System.Collections.Generic;
namespace N {
    class Outer {
        public class Inner {
            public Inner(int a) { }
            void M(string[] a, int[,] b, List<int> c, Dictionary<string, List<Inner>> d, ref int e, out long f, Inner g, int? h) { f = 0; }
            int P { get; set; }
        }
    }
}", "Sample");

            var cecilMethods = compiled.Module.GetType("N.Outer").NestedTypes.Single().Methods;
            foreach (var method in compiled.Tree.GetRoot().DescendantNodes().OfType<BaseMethodDeclarationSyntax>())
            {
                var symbol = (IMethodSymbol)compiled.SemanticModel.GetDeclaredSymbol(method);
                var cecil = cecilMethods.Single(m => m.Name == symbol.MetadataName);
                Assert.Equal(cecil.GetMethodIdentifier(true), symbol.GetMethodIdentifier(true));
            }
            var property = (IPropertySymbol)compiled.SemanticModel.GetDeclaredSymbol(compiled.Tree.GetRoot().DescendantNodes().OfType<PropertyDeclarationSyntax>().Single());
            Assert.Equal(cecilMethods.Single(m => m.Name == "set_P").GetMethodIdentifier(false), property.GetPropertyAccessorIdentifier(false));
        }

        [Fact]
        public void TypeDeltaKeepsWhatIsNewOrChanged()
        {
            var before = new Compiled("class A { int _n; int Same() => 1; int Changed() => 1; }", "Old");
            var after = new Compiled("class A { int _n; string _name; int Same() => 1; int Changed() => 2; int Added(string s) => s.Length; }", "New");
            var document = new DocumentSerializer();

            var delta = new TypeInfoSerializer("A", document, after.Module.GetType("A"), before.Module.GetType("A"), null);

            Assert.Equal(new[] { "Changed ", "Added System.String" }, delta.Methods.Select(m => m.MemberName));
            var added = delta.Methods[1].Element;
            Assert.Contains(added.Descendants("I"), i => (string)i.Attribute("OpCode") == "callvirt" && (string)i.Attribute("Method") == "get_Length");
            var field = delta.Serialize().Elements("F").Single();
            Assert.Equal("_name", (string)field.Attribute("Name"));
            var table = document.SerializeTypeTable();
            var fieldType = table.Elements("T").Single(t => (string)t.Attribute("Token") == (string)field.Attribute("Type"));
            Assert.Equal("System.String", (string)fieldType.Attribute("Name"));
            // One token per distinct type: the method's string parameter reuses the field's.
            Assert.Single(table.Elements("T"), t => (string)t.Attribute("Name") == "System.String");

            var whole = new TypeInfoSerializer("A", document, after.Module.GetType("A"), null, null);
            Assert.Equal(new[] { "_n", "_name" }, whole.Fields.Select(f => (string)f.Attribute("Name")));
        }

        [Fact]
        public async Task FileUtilsReadTextOrGiveUp()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "class A { }");
            Assert.Equal((true, "class A { }"), await FSUtils.ReadFileTextAsync(path));
            Assert.Equal(new[] { "class A { }" }, await FSUtils.ReadFileLinesAsync(path));
            File.Delete(path);

            Assert.Equal((false, ""), await FSUtils.ReadFileTextAsync(path));
            await Assert.ThrowsAsync<Exception>(() => FSUtils.ReadFileLinesAsync(path));
        }
    }
}
