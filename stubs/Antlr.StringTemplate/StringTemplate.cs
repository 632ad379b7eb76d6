// Stand-in for the unserved library Antlr.StringTemplate (the old 2.x/3.x-style text template
// engine). It hands compiling and rendering on to the NuGet package Domemtech.StringTemplate4
// (namespace Antlr4.StringTemplate), using the old engine's default $attribute$ delimiters.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Antlr4.StringTemplate;
using Antlr4.StringTemplate.Compiler;
using Antlr4.StringTemplate.Misc;

namespace Antlr.StringTemplate
{
    /// <summary>
    /// A template whose text refers to attributes as $name$; $if(name)$...$else$...$endif$ works
    /// too. Attributes never set render as nothing, as do null values. Setting the same name twice
    /// makes it a multi-valued attribute whose values render one after the other.
    /// Line breaks in the output (from the text and from attribute values) follow the template
    /// text's own style: CRLF when the text has a CRLF, LF otherwise.
    /// </summary>
    public class StringTemplate
    {
        private const char Delimiter = '$';

        private readonly Template _template;
        private readonly string _newline;

        /// <summary>Compiles the template; throws an <see cref="ArgumentException"/> for malformed text.</summary>
        public StringTemplate(string template)
        {
            var errors = new QuietErrorListener();
            var group = new TemplateGroup(Delimiter, Delimiter);
            group.Listener = errors;
            // Render booleans as .NET writes them ("True"/"False"), not in lower case.
            group.RegisterRenderer(typeof(bool), new BooleanRenderer());

            string text = template ?? string.Empty;
            _newline = text.Contains("\r\n") ? "\r\n" : "\n";
            // The engine's lexer knows LF and CRLF only; a lone CR would lose the text after it.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');

            try
            {
                _template = new Template(group, text);
            }
            catch (TemplateException e)
            {
                throw new ArgumentException("Malformed template: " + errors.CompileErrorText(), "template", e);
            }
            if (errors.HasCompileErrors)
                throw new ArgumentException("Malformed template: " + errors.CompileErrorText(), "template");
        }

        /// <summary>Adds a value under the given attribute name; a null value renders as nothing.</summary>
        public void SetAttribute(string name, object value)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (value == null)
                return;
            _template.Add(name, value);
        }

        /// <summary>Renders the template with the attributes set so far.</summary>
        public override string ToString()
        {
            var output = new StringWriter(CultureInfo.InvariantCulture);
            _template.Write(new AutoIndentWriter(output, _newline), CultureInfo.CurrentCulture);
            return output.ToString();
        }

        private sealed class BooleanRenderer : IAttributeRenderer
        {
            public string ToString(object obj, string formatString, CultureInfo culture)
            {
                return ((bool)obj).ToString(culture);
            }
        }

        /// <summary>
        /// Keeps compile errors for the constructor to report and sends render-time complaints
        /// (chiefly references to attributes that were never set) to Trace instead of the console.
        /// </summary>
        private sealed class QuietErrorListener : ITemplateErrorListener
        {
            private readonly List<string> _compileErrors = new List<string>();

            public bool HasCompileErrors
            {
                get { return _compileErrors.Count > 0; }
            }

            public string CompileErrorText()
            {
                return _compileErrors.Count == 0 ? "syntax error" : string.Join("; ", _compileErrors.ToArray());
            }

            public void CompiletimeError(TemplateMessage msg)
            {
                _compileErrors.Add(msg.ToString());
            }

            public void RuntimeError(TemplateMessage msg)
            {
                Trace.WriteLine(msg.ToString(), "StringTemplate");
            }

            public void IOError(TemplateMessage msg)
            {
                Trace.WriteLine(msg.ToString(), "StringTemplate");
            }

            public void InternalError(TemplateMessage msg)
            {
                Trace.WriteLine(msg.ToString(), "StringTemplate");
            }
        }
    }
}
