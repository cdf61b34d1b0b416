using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenMS.Parameters;
using OpenMS.Parameters.SelvaTor.Attributes;
using SelvaTor.Core;

namespace OpenDIA.Processing.Routines
{
    /// <summary>
    /// Runs the outside programs of the OpenSWATH routine: OpenSwathWorkflow (the program named by
    /// the OpenSwathWorkflowPath setting) with the parameters of an OpenMS parameter object as its
    /// command line, TargetedFileConverter and PyProphet.
    /// </summary>
    public class OpenSwathWorkflowEngine : ProcessEngine
    {
        /// <summary>
        /// Runs the tool in the working folder; each line it writes goes to <paramref name="output"/>.
        /// A run that exits with an error throws.
        /// </summary>
        public void Execute(IOpenMSParameters parameters, string workingDirectory, Action<string> output)
        {
            Execute(Properties.Settings.Default.OpenSwathWorkflowPath, ToArguments(parameters), workingDirectory, output);
        }

        /// <summary>
        /// Runs TargetedFileConverter: converts a transition library to the file the output's
        /// extension names (e.g. a TSV library to PQP).
        /// </summary>
        public void ConvertLibrary(string input, string output, string workingDirectory, Action<string> outputText)
        {
            Execute(Properties.Settings.Default.TargetedFileConverterPath, "-in " + Quote(input) + " -out " + Quote(output), workingDirectory, outputText);
        }

        /// <summary>
        /// Runs PyProphet with a command ("merge", "score", "export") and its arguments. The
        /// PyProphetPath setting is taken beside this assembly when a file is there.
        /// </summary>
        public void PyProphet(string command, IEnumerable<string> arguments, string workingDirectory, Action<string> output)
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(OpenSwathWorkflowEngine).Assembly.Location), Properties.Settings.Default.PyProphetPath);
            Execute(File.Exists(path) ? path : Properties.Settings.Default.PyProphetPath, string.Join(" ", new[] { command }.Concat(arguments.Select(Quote))), workingDirectory, output);
        }

        private void Execute(string program, string arguments, string workingDirectory, Action<string> output)
        {
            DataReceivedEventHandler onLine = (s, e) => { if (e.Data != null) output?.Invoke(e.Data); };
            Execute(program, workingDirectory, arguments, onLine, onLine);
            if (ExitCode != 0)
            {
                throw new InvalidOperationException($"{Path.GetFileName(program)} failed (exit code {ExitCode}).");
            }
        }

        /// <summary>
        /// The command line for the parameters: "-name value" for each item, "-name v1 v2" for each
        /// list, "-name" for a bool that is true (TOPP flags), and "-node:name value" inside nodes.
        /// Empty values are left out, so the tool uses its defaults for them.
        /// </summary>
        public static string ToArguments(IOpenMSParameters parameters)
        {
            var arguments = new List<string>();
            AddArguments(parameters, string.Empty, arguments);
            return string.Join(" ", arguments);
        }

        private static void AddArguments(IOpenMSParameters parameters, string prefix, List<string> arguments)
        {
            foreach (var property in parameters.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = property.GetValue(parameters);
                var item = property.GetCustomAttribute<OpenMSItemParameterMSSAttribute>();
                var list = property.GetCustomAttribute<OpenMSListParameterMSSAttribute>();
                var node = property.GetCustomAttribute<OpenMSNodeParameterMSSAttribute>();
                if (node != null && value is IOpenMSParameters child)
                {
                    AddArguments(child, prefix + node.Name + ":", arguments);
                }
                else if (list != null && value is IEnumerable items && !(value is string))
                {
                    var texts = items.Cast<object>().Select(ToText).Where(t => !string.IsNullOrEmpty(t)).ToList();
                    if (texts.Count > 0)
                    {
                        arguments.Add("-" + prefix + list.Name);
                        arguments.AddRange(texts.Select(Quote));
                    }
                }
                else if (item != null && value is bool flag)
                {
                    if (flag)
                    {
                        arguments.Add("-" + prefix + item.Name);
                    }
                }
                else if (item != null && !string.IsNullOrEmpty(ToText(value)))
                {
                    arguments.Add("-" + prefix + item.Name);
                    arguments.Add(Quote(ToText(value)));
                }
            }
        }

        private static string ToText(object value)
        {
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
        }

        private static string Quote(string text)
        {
            return text.Any(c => char.IsWhiteSpace(c) || c == '"') ? "\"" + text.Replace("\"", "\\\"") + "\"" : text;
        }
    }
}
