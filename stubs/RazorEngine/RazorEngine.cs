// Stand-in for the RazorEngine library, which no registry here serves. Only the members the
// admin pages call: Engine.Razor.RunCompile and a template base with Model, Write, WriteLiteral,
// WriteAttribute, Raw and Include. It parses each template with Microsoft.AspNet.Razor and
// compiles it with CodeDom, once per name.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Razor;
using Microsoft.CSharp;
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Engine
    {
        public static RazorEngineService Razor { get; } = new RazorEngineService();
    }
}

namespace RazorEngine.Templating
{
    public class RazorEngineService
    {
        private readonly Dictionary<string, Type> _compiled = new Dictionary<string, Type>();
        private readonly object _lock = new object();

        public string RunCompile(string template, string name, Type modelType, object model)
        {
            Type type;
            lock (_lock)
            {
                if (!_compiled.TryGetValue(name, out type))
                {
                    type = _compile(template, modelType);
                    _compiled[name] = type;
                }
            }
            return Run(name, model);
        }

        internal string Run(string name, object model)
        {
            Type type;
            lock (_lock)
            {
                if (!_compiled.TryGetValue(name, out type))
                    throw new InvalidOperationException("No template compiled under the name " + name);
            }
            var instance = (TemplateBase)Activator.CreateInstance(type);
            instance.SetModel(model);
            instance.Execute();
            return instance.Output.ToString();
        }

        private static Type _compile(string template, Type modelType)
        {
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = "RazorEngine.Templating.TemplateBase<" + modelType.FullName.Replace('+', '.') + ">",
                DefaultClassName = "CompiledTemplate",
                DefaultNamespace = "RazorEngine.Compiled",
            };
            foreach (var ns in new[] { "System", "System.Linq", "System.Collections.Generic" })
                host.NamespaceImports.Add(ns);

            var results = new RazorTemplateEngine(host).GenerateCode(new StringReader(template));
            // A parse error also throws InvalidOperationException here, unlike RazorEngine, which
            // throws TemplateParsingException.
            if (!results.Success)
                throw new InvalidOperationException("Template parse error: " +
                    string.Join("; ", results.ParserErrors.Select(e => e.Message + " at " + e.Location)));

            var parameters = new CompilerParameters { GenerateInMemory = true };
            var references = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && a.GetName().Name != "mscorlib")
                .GroupBy(a => a.GetName().Name).Select(g => g.First().Location);
            parameters.ReferencedAssemblies.AddRange(references.ToArray());

            var compiled = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, results.GeneratedCode);
            // A compile error throws InvalidOperationException in this stub, where RazorEngine
            // throws TemplateCompilationException.
            if (compiled.Errors.HasErrors)
                throw new InvalidOperationException("Template compile error: " +
                    string.Join("; ", compiled.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText)));
            return compiled.CompiledAssembly.GetType("RazorEngine.Compiled.CompiledTemplate");
        }
    }

    /// <summary>Text written as it is, without HTML encoding.</summary>
    public class RawString
    {
        public RawString(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() { return Value; }
    }

    /// <summary>One part of an attribute value as Razor emits it: the text before it, the value, and whether it is literal.</summary>
    public class AttributeValue
    {
        public string Prefix;
        public object Value;
        public bool Literal;

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> v) =>
            new AttributeValue { Prefix = v.Item1.Item1, Value = v.Item2.Item1, Literal = v.Item3 };

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> v) =>
            new AttributeValue { Prefix = v.Item1.Item1, Value = v.Item2.Item1, Literal = v.Item3 };
    }

    public abstract class TemplateBase
    {
        internal StringBuilder Output { get; } = new StringBuilder();
        internal abstract void SetModel(object model);
        public abstract void Execute();

        public void WriteLiteral(object value) { Output.Append(value); }

        public void Write(object value)
        {
            if (value is RawString raw) Output.Append(raw.Value);
            else if (value != null) Output.Append(HttpUtility.HtmlEncode(value.ToString()));
        }

        public RawString Raw(string value) { return new RawString(value); }

        public RawString Include(string name, object model) { return new RawString(Engine.Razor.Run(name, model)); }

        /// <summary>
        /// Razor's attribute form: an attribute whose one value is null or false is left out, and
        /// one whose value is true is written with its own name as value (checked="checked").
        /// </summary>
        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix,
            params AttributeValue[] values)
        {
            if (values.Length == 1 && !values[0].Literal)
            {
                var single = values[0].Value;
                if (single == null || false.Equals(single)) return;
                if (true.Equals(single)) { Output.Append(prefix.Item1).Append(name).Append(suffix.Item1); return; }
            }
            Output.Append(prefix.Item1);
            foreach (var value in values)
            {
                Output.Append(value.Prefix);
                if (value.Literal) WriteLiteral(value.Value);
                else Write(value.Value);
            }
            Output.Append(suffix.Item1);
        }
    }

    public abstract class TemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }
        internal override void SetModel(object model) { Model = (T)model; }
    }
}
