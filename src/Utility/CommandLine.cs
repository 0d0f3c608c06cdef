using System;
using System.Collections.Generic;

namespace Utility
{
	public class CommandArgs
	{
		public Dictionary<string, string> ArgPairs { get { return mArgPairs; } }
		public List<string> Params { get { return mParams; } }
		Dictionary<string, string> mArgPairs = new Dictionary<string, string>();
		List<string> mParams = new List<string>();
	}

	public class CommandLine
	{
		public static CommandArgs Parse(string[] args)
		{
			const char defaultSplitOn = '=';
			char[] splitChars = new char[] { defaultSplitOn };
			char[] argsTrimChars = new char[] { '-', '\\' };

			CommandArgs returnVal = new CommandArgs();
			int startIndex = -1;
			// Starting at -1 lets NextToken pre-increment onto index 0.
			string arg = NextToken(args, ref startIndex);
			while (arg != null)
			{
				if (IsArg(arg))
				{
					string parameter = arg.TrimStart(argsTrimChars);
					string val = null;
					if (parameter.Contains("="))
					{
						// Splitting at most in two keeps any further '=' inside the value, trailing
						// ones too; "-k=" leaves the value to the next token.
						string[] splitParams = parameter.Split(splitChars, 2);
						parameter = splitParams[0];
						if (splitParams[1] != string.Empty)
							val = splitParams[1];
					}

					// Handles "-k value", "-k = value" and "-k =value"; a bare "=" token is
					// skipped.
					while (val == null)
					{
						string nextToken = NextToken(args, ref startIndex);
						if (nextToken == null) break;

						if (IsArg(nextToken))
						{
							// Steps back so the next switch is read again by the outer loop, and
							// the current one becomes a flag.
							--startIndex;
							val = "true";
						}
						else if (nextToken != "=")
						{
							val = nextToken.TrimStart(splitChars);
						}
					}

					// When the arguments run out first, the value stays null. A repeated switch
					// keeps its last value.
					returnVal.ArgPairs[parameter] = val;
				}
				else
				{
					if (arg != string.Empty)
						returnVal.Params.Add(arg);
				}
				arg = NextToken(args, ref startIndex);
			}
			return returnVal;
		}

		/// <summary>
		/// A backslash also starts a switch, so a path value beginning with one must be joined with
		/// '='.
		/// </summary>
		static bool IsArg(string arg) { return (arg.StartsWith("-") || arg.StartsWith(@"\")); }

		static string NextToken(string[] args, ref int index)
		{
			++index;
			while (index < args.Length)
			{
				// Return the first non-empty token after removing whitespace (spaces, tabs, etc).
				string token = args[index].Trim();
				if (token != string.Empty)
					return token;
				++index;
			}
			return null;
		}
	}
}
