/*
 * Declares named, typed switch parameters and fills them from "name" or "name:value" tokens. A
 * Scriptable subclass registers parameters through the Add methods into paramsDict. FromScriptItem
 * then offers each token of a ScriptItem to every registered OperationParam until one accepts it,
 * and collects tokens nobody accepts into a warning. The Get accessors cast the stored values and
 * turn a missing name or a wrong type into CmdLineParameterException. Descriptions may carry ~?
 * and ~! markers, the same ones SystemConsole.PrintWithEscSequence renders as swapped and restored
 * colors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Utils
{
	public class OperationParam
	{
		public OperationParam(object value, object defValue, string descr)
		{
			this.value = value;
			this.defValue = defValue;
			this.descr = descr;
		}
		/// <summary>
		/// A bare name matching case-insensitively sets value to true. A "name:" prefix returns
		/// true even when the rest fails to parse; a scalar then falls back to defValue, and a list
		/// is left unchanged. Example: with an int default, "Count:5" sets 5 and "count:x" resets
		/// to the default.
		/// </summary>
		public bool Get(string name, string from)
		{
			// bool
			if( name.Equals(from, StringComparison.InvariantCultureIgnoreCase) )
			{
				value = true;
				return true;
			}
			name += ":";
			if( from.StartsWith(name, StringComparison.InvariantCultureIgnoreCase) )
			{
				from = from.Substring(name.Length);
				// remove quotes for string params
				if( from.StartsWith("\"") && from.EndsWith("\"") )
					from = from.Substring(1, from.Length-2);
				// string from list 
				if( choice != null )
				{
					// A choice is matched by its text, case-insensitively; an unknown text
					// restores defValue. For a bool default the matched number maps nonzero to
					// true.
					var c = choice.Find(x => x.Item1.Equals(from, StringComparison.InvariantCultureIgnoreCase));
					if( defValue.GetType() == typeof(bool) )
						value = c != null ? (object)(c.Item2 != 0) : (object)defValue;
					else value = c?.Item2 != null ? (object)c.Item2 : (object)defValue;
				}
				// string
				else if( value.GetType() == typeof(List<string>) )
				{
					((List<string>)value).Add(from);
				}
				// int list
				else if( value.GetType() == typeof(List<int>) )
				{
					if( int.TryParse(from, out int res) )
						((List<int>)value).Add(res);
				}
				// string
				else if( defValue.GetType() == typeof(string) )
				{
					value = from;
				}
				// int 
				else if( defValue.GetType() == typeof(int) )
				{
					value = int.TryParse(from, out int res) ? (object)res : (object)defValue;
				}
				// bool
				else if( defValue.GetType() == typeof(bool) )
				{
					value = int.TryParse(from, out int res) ? (object)(res != 0) : (object)defValue;
				}
				// decimal
				else if( defValue.GetType() == typeof(decimal) )
				{
					// Commas become dots so that "1,5" and "1.5" both parse as 1.5 under the
					// invariant culture.
					value = decimal.TryParse(from.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal res) ? (object)res : (object)defValue;
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Parameters marked silent are left out of GetUsage.
		/// </summary>
		public bool silent;
		public List<Tuple<string, int>> choice;
		public object value;
		public object defValue;
		public string descr;
	}
	public abstract class Scriptable
	{
		public abstract string Name { get; protected set; }
		/// <summary>
		/// With hasGroupName, token 0 must equal Name and is skipped. The method returns false only
		/// on that mismatch. Unknown tokens build one line such as: \tIn switch "X": "a", "b". That
		/// line goes onto warning after a newline when warning already holds text.
		/// </summary>
		public bool FromScriptItem(ScriptItem scriptItem, bool hasGroupName = true, StringBuilder warning = null)
		{
			// check switch name
			if( hasGroupName && !scriptItem.GetGroupName().Equals(Name, StringComparison.InvariantCultureIgnoreCase) )
				return false;

			string w = null;
			// loop through parameters
			for( int ip = hasGroupName ? 1 : 0; ip < scriptItem.@params.Count; ip++ )
			{
				string param = scriptItem.@params[ip];
				bool found = false;

				// Parameters are tried in dictionary order, and the first one that accepts the
				// token wins.
				foreach( var d in paramsDict )
				{
					if( d.Value.Get(d.Key, param) )
					{
						found = true;
						break;
					}
				}

				// warning about wrong parameter
				if( !found && warning != null )
				{
					if( w == null )
					{
						w = "\tIn switch \"" + Name + "\": " +
						"\"" + param + "\"";
					}
					else
						w += $", \"" + param + "\"";
				}
			}
			if( w != null && warning != null )
			{
				if( warning.Length != 0 )
					warning.Append("\n");
				warning.Append(w);
			}
			return true;
		}
		/// <summary>
		/// Builds one tab-indented line per non-silent parameter. A dot is appended only when the
		/// description ends with "~!".
		/// </summary>
		public string GetUsage()
		{
			string res = "";
			foreach( var i in paramsDict )
			{
				if( !i.Value.silent )
				{
					res += "\t" + i.Key + ": " + i.Value.descr;
					// if line contain formatting don't add dot
					if( i.Value.descr.EndsWith("~!") )
						res += ".\n";
					else res += "\n";
				}
			}
			return res;
		}
		/// <summary>
		/// Wraps the current state in ~? and ~! so that it prints with swapped colors. Example:
		/// true gives "no, ~?yes~!".
		/// </summary>
		public static string FormattedBool_NoYes(bool cond)
		{
			if( !cond )
				return "~?no~!, yes";
			else return "no, ~?yes~!";
		}
		public void AddBool(string name, bool def, string descr)
		{
			// The yes/no choice list maps "flag:yes" to true and "flag:no" to false. A bare "flag"
			// also gives true, and any other value restores the default.
			var ch = new List<Tuple<string, int>>() { new Tuple<string, int>("yes",1), new Tuple<string, int>("no",0) };
			paramsDict.Add(name, new OperationParam(def, def, descr) { choice = ch });
		}
		public void AddString(string name, string def, string descr)
		{
			paramsDict.Add(name, new OperationParam(def, def, descr));
		}
		public void AddStrings(string name, string descr)
		{
			paramsDict.Add(name, new OperationParam(new List<string>(), null, descr));
		}
		public void AddInt(string name, int def, string descr)
		{
			paramsDict.Add(name, new OperationParam(def, def, descr));
		}
		public void AddInts(string name, string descr)
		{
			paramsDict.Add(name, new OperationParam(new List<int>(), null, descr));
		}
		public void AddFloat(string name, decimal def, string descr)
		{
			paramsDict.Add(name, new OperationParam(def, def, descr));
		}
		/// <summary>
		/// Only when def is an int, the option whose number equals def has its ~[opt]~ marker
		/// turned into ~?opt~!, and all other markers are stripped. Example: def 2, options fast=1
		/// and slow=2, "~[fast]~, ~[slow]~" becomes "fast, ~?slow~!". With no match the markers
		/// stay.
		/// </summary>
		public void AddChoice(string name, List<Tuple<string, int>> lst, object def, string descr)
		{
			// find default choice
			if( def.GetType() == typeof(int) )
			{
				var d = lst.Find(x => x.Item2 == (int)def);
				if( d != null )
				{
					descr = descr
						.Replace("~["+d.Item1+"]~", "~?"+d.Item1+"~!")
						.Replace("~[", "")
						.Replace("]~", "");
				}
			}
			paramsDict.Add(name, new OperationParam(def, def, descr) { choice = lst });
		}
		/// <summary>
		/// Like every Get accessor, it turns an unknown name or a value of another type into
		/// CmdLineParameterException.
		/// </summary>
		public string GetString(string name)
		{
			try{
				return (string)paramsDict[name].value;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}
		public List<string> GetStrings(string name)
		{
			try{
				return (List<string>)paramsDict[name].value;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}
		public bool GetBool(string name)
		{
			try{
				return (bool)paramsDict[name].value;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}
		public int GetInt(string name)
		{
			try{
				var x = (int)paramsDict[name].value;
				return x;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}
		public List<int> GetInts(string name)
		{
			try{
				return (List<int>)paramsDict[name].value;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}
		public decimal GetFloat(string name)
		{
			try{
				return (decimal)paramsDict[name].value;
			} catch {
				throw new CmdLineParameterException("Syntax error in parameter \"" + name + "\"");
			}
		}

		public bool IsParamsEmpty() => paramsDict.IsNullOrEmpty();
		public void Clear() { paramsDict.Clear(); }
		/// <summary>
		/// Keyed by parameter name with case-sensitive keys, while token matching in Get ignores
		/// case. Registering a name twice makes Dictionary.Add throw.
		/// </summary>
		protected Dictionary<string, OperationParam> paramsDict = new Dictionary<string, OperationParam>();
	}
}
