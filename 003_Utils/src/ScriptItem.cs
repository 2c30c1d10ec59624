/*
 * Script item sharing a switch's parameter list, grouped by its first parameter, else its name.
 */
namespace Utils
{
	public class ScriptItem : CmdLineItem
	{
		public static ScriptItem FromCmdLineItem (CmdLineItem c)
		{
			if (c == null)
				return null;

			return new ScriptItem () { name = c.name, @params = c.@params };
		}

		public string GetGroupName ()
		{
			return @params.IsNullOrEmpty () ? name : @params[0];
		}
	}
}
