// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// its SCPI tree, commands, parameters and parser, written from what src/ and the start call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Keysight.Ccl.Api;
using Keysight.Ccl.Api.UI.UIAdapters;
using Keysight.CC.Core.UI;
using Keysight.SA.Data;

namespace Keysight.Ccl.Api.UI
{
    public abstract class NameAttribute : Attribute
    {
        protected NameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ScpiNameAttribute : NameAttribute
    {
        public ScpiNameAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class GuiNameAttribute : NameAttribute
    {
        public GuiNameAttribute(string name) : base(name) { }
    }
}

namespace Keysight.Ccl.Api.UI.Scpi
{
    public class ScpiNode
    {
        /// <param name="mnemonic">long form with the short form in upper case; "[...]" makes it optional</param>
        public ScpiNode(string mnemonic, ScpiCommand command = null)
        {
            Optional = mnemonic.StartsWith("[");
            Mnemonic = mnemonic.Trim('[', ']', ':');
            Command = command;
        }

        public string Mnemonic { get; }
        public bool Optional { get; private set; }
        public ScpiNode Parent { get; private set; }
        public List<ScpiNode> Children { get; } = new List<ScpiNode>();
        public ScpiCommand Command { get; set; }
        public ScpiQuery Query { get; set; }

        public ScpiNode FindChild(string mnemonic) => Children.Find(child => Matches(child.Mnemonic, mnemonic));

        public ScpiNode AddChild(string mnemonic) => AddChild(new ScpiNode(mnemonic));

        public ScpiNode AddChild(ScpiNode node)
        {
            node.Parent = this;
            Children.Add(node);
            return node;
        }

        /// <summary>Copies the subtree; the copies share the commands, so they act on the same values.</summary>
        public ScpiNode DeepCopy()
        {
            var copy = new ScpiNode(Mnemonic, Command) { Optional = Optional, Query = Query };
            Children.ForEach(child => copy.AddChild(child.DeepCopy()));
            return copy;
        }

        /// <summary>Deletes a node at any depth below this one.</summary>
        public void DeleteGrandchild(ScpiNode node)
        {
            for (ScpiNode parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (parent == this)
                {
                    node.Parent.Children.Remove(node);
                    node.Parent = null;
                    return;
                }
            }
        }

        /// <summary>A mnemonic matches its long form or its short form (its upper-case letters), in any case.</summary>
        internal static bool Matches(string mnemonic, string text)
        {
            text = text.Trim('[', ']', ':').ToUpperInvariant();
            return text == mnemonic.ToUpperInvariant() || text == new string(mnemonic.Where(c => !char.IsLower(c)).ToArray());
        }
    }

    public class ScpiTree
    {
        public ScpiNode Root { get; } = new ScpiNode("");

        /// <param name="path">':'-separated mnemonics, "[:X]" optional</param>
        public ScpiNode FindNode(string path)
        {
            ScpiNode node = Root;
            foreach (string mnemonic in Mnemonics(path))
            {
                if ((node = node.FindChild(mnemonic)) == null) break;
            }
            return node;
        }

        public ScpiNode AddNodeToRoot(string mnemonic) => Root.AddChild(mnemonic);

        public void RemoveNode(string path)
        {
            ScpiNode node = FindNode(path);
            if (node != null) Root.DeleteGrandchild(node);
        }

        internal static IEnumerable<string> Mnemonics(string path) =>
            Regex.Matches(path, @"\[?:?[^:\[\]]+\]?").Cast<Match>().Select(m => m.Value);

        /// <summary>
        /// Runs one line of SCPI, as the firmware's parser does: a command, or a query whose answer it returns.
        /// An unknown header or a bad parameter goes to the error queue (IMessageService).
        /// </summary>
        public string Execute(string line)
        {
            // Unlike an SCPI parser, which splits a line at ';' into several commands, this stub
            // takes the whole line as one header and its arguments. So "A 1;B 2" gives A the
            // single argument "1;B 2".
            Match match = Regex.Match(line.Trim(), @"^(\S+)\s*(.*)$");
            string header = match.Groups[1].Value;
            string[] args = Regex.Matches(match.Groups[2].Value, "\"[^\"]*\"|'[^']*'|[^,]+").Cast<Match>()
                .Select(arg => arg.Value.Trim()).ToArray();
            bool query = header.EndsWith("?");
            ScpiNode node = Resolve(Root, header.TrimEnd('?').Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries), 0);
            try
            {
                if (node != null && !query && node.Command != null)
                {
                    node.Command.Execute(args);
                    return null;
                }
                string answer = node == null || !query ? null : node.Query != null ? node.Query.Read(args) : node.Command.Read();
                if (answer != null) return answer;
            }
            catch (FormatException)
            {
                Post(ScpiStatusNumber.IllegalParameterValue, "Illegal parameter value");
                return null;
            }
            Post(ScpiStatusNumber.UndefinedHeader, "Undefined header");
            return null;
        }

        static ScpiNode Resolve(ScpiNode node, string[] mnemonics, int index)
        {
            if (index == mnemonics.Length) return node.Command != null || node.Query != null ? node : null;
            foreach (ScpiNode child in node.Children)
            {
                ScpiNode found = (ScpiNode.Matches(child.Mnemonic, mnemonics[index]) ? Resolve(child, mnemonics, index + 1) : null)
                    ?? (child.Optional ? Resolve(child, mnemonics, index) : null);
                if (found != null) return found;
            }
            return null;
        }

        static void Post(ScpiStatusNumber number, string message) =>
            InstrumentServiceProvider.GetService<IMessageService>()?.PostErrorMsg(number, message);
    }

    public static class ScpiUtil
    {
        public static ScpiNode FindOrCreateChildNode(ScpiNode parent, string path)
        {
            foreach (string mnemonic in ScpiTree.Mnemonics(path))
            {
                parent = parent.FindChild(mnemonic) ?? parent.AddChild(mnemonic);
            }
            return parent;
        }

        public static ScpiNode FindOrCreateChildNode(ScpiTree tree, string path) => FindOrCreateChildNode(tree.Root, path);

        public static void CreateOrUpdateNode(ScpiTree tree, string path, ScpiCommand command, ScpiQuery query)
        {
            ScpiNode node = FindOrCreateChildNode(tree, path);
            node.Command = command ?? node.Command;
            node.Query = query ?? node.Query;
        }
    }

    public class ScpiCommand
    {
        readonly ScpiParameter[] _parameters;
        readonly IScpiAction _action;

        public ScpiCommand(ScpiParameter[] parameters, IScpiAction action)
        {
            _parameters = parameters ?? new ScpiParameter[0];
            _action = action;
        }

        internal virtual void Execute(string[] args)
        {
            ScpiParameter.ParseAll(_parameters, args);
            _action.Invoke();
        }

        internal virtual string Read() => null;
    }

    /// <summary>A command on one parameter of a data dictionary: it sets the value, and its query reads it.</summary>
    public class SAScpiCommand : ScpiCommand
    {
        public SAScpiCommand(IParameter parameter) : base(null, null) { ScpiFactoryObject = parameter; }

        public IScpiFactoryObject ScpiFactoryObject { get; }

        internal override void Execute(string[] args)
        {
            // The text reaches the parameter's type through Convert.ChangeType, so a boolean here
            // takes only "True" or "False" in any case. SCPI booleans also take ON, OFF, 1 and 0,
            // but "1" fails here with a FormatException and is posted as an illegal parameter
            // value.
            if (args.Length != 1) throw new FormatException();
            ((IParameter)ScpiFactoryObject).Data = args[0];
        }

        /// <summary>
        /// A boolean reads back as "True" or "False", whereas an SCPI boolean query answers 1 or 0.
        /// </summary>
        internal override string Read() => Convert.ToString(((IParameter)ScpiFactoryObject).Data, CultureInfo.InvariantCulture);
    }

    public class ScpiQuery
    {
        readonly ScpiParameter[] _parameters;
        readonly QueryUIAction _action;
        readonly ScpiParameter _response;

        public ScpiQuery(ScpiParameter[] parameters, QueryUIAction action, ScpiParameter response)
        {
            _parameters = parameters ?? new ScpiParameter[0];
            _action = action;
            _response = response;
        }

        internal string Read(string[] args)
        {
            ScpiParameter.ParseAll(_parameters, args);
            return _response.Format(_action.Invoke());
        }
    }

    public abstract class ScpiParameter
    {
        public bool IsOptional { get; set; }

        /// <exception cref="FormatException">the text is not a value of this parameter</exception>
        protected virtual void Parse(string text) => throw new FormatException();

        internal virtual string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static void ParseAll(ScpiParameter[] parameters, string[] args)
        {
            if (args.Length > parameters.Length) throw new FormatException();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < args.Length) parameters[i].Parse(args[i]);
                else if (!parameters[i].IsOptional) throw new FormatException();
            }
        }
    }

    public class StringParameter : ScpiParameter
    {
        readonly StringDataElement _element;

        public StringParameter(StringDataElement element) { _element = element; }

        protected override void Parse(string text) => _element.Value = text.Trim('"', '\'');
    }

    /// <summary>An enum parameter reads and writes the ScpiName of each value.</summary>
    public class EnumParameter : ScpiParameter
    {
        readonly EnumDataElement _element;

        public EnumParameter(EnumDataElement element) { _element = element; }

        protected override void Parse(string text) =>
            _element.Value = Enum.GetValues(_element.Value.GetType()).Cast<Enum>()
                .FirstOrDefault(value => ScpiNode.Matches(EnumUtils.GetScpiName(value), text)) ?? throw new FormatException();

        internal override string Format(object value) => EnumUtils.GetScpiName((Enum)value);
    }

    /// <summary>A list answered as ASCII, each element formatted by the output parameter.</summary>
    public class ListParameter : ScpiParameter
    {
        public ListParameter(ListDataElement element) { }

        public bool EnableAsciiListInput { get; set; }
        public ListResponseFormat OutputFormat { get; set; }
        public ScpiParameter OutputParameter { get; set; }
        public bool DoLittleEndian { get; set; }
        public bool UseSadSingleDoublePatch { get; set; }

        internal override string Format(object value) =>
            string.Join(",", ((ListValue)value).Values.Cast<object>().Select(OutputParameter.Format));
    }

    public enum ListResponseFormat { Ascii }
}

namespace Keysight.Ccl.Api.UI.UIAdapters
{
    public interface IScpiAction
    {
        object Invoke();
    }

    /// <summary>Calls a handler with the values of its data elements.</summary>
    public class CommandUIAction : IScpiAction
    {
        readonly Delegate _handler;
        readonly DataElement[] _arguments;

        public CommandUIAction(Delegate handler = null, object state = null, params DataElement[] arguments)
        {
            _handler = handler;
            _arguments = arguments;
        }

        public virtual object Invoke()
        {
            try
            {
                return _handler?.DynamicInvoke(_arguments.Select(argument => argument.Value).ToArray());
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    /// <summary>Calls a handler and keeps its answer in the result element.</summary>
    public class QueryUIAction : CommandUIAction
    {
        readonly DataElement _result;

        public QueryUIAction(Delegate handler, DataElement result, object state) : base(handler) { _result = result; }

        public override object Invoke() => _result.Value = base.Invoke();
    }
}

namespace Keysight.CC.Core.UI
{
    public class DataElement
    {
        public object Value { get; set; }
    }

    public class StringDataElement : DataElement
    {
        public StringDataElement(string value) { Value = value; }
    }

    public class EnumDataElement : DataElement
    {
        public EnumDataElement(Enum value) { Value = value; }
    }

    public class ListDataElement : DataElement
    {
        public ListDataElement(Array values) { Value = values; }
    }

    public class ListValue
    {
        public ListValue(Array values) { Values = values; }
        public Array Values { get; }
    }

    public class SAListValue : ListValue
    {
        public SAListValue(Array values) : base(values) { }
    }
}
