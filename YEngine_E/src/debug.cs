/*
 * Writes debug messages to the console, either space-joined or formatted.
 */
using System;
using System.Text;

public static class Debug{
	/// <summary>
	/// Each argument's ToString is followed by a space, including the last.
	/// </summary>
	public static void Log(params object[] objs){
		var sb = new StringBuilder();
		foreach(var obj in objs){
			sb.Append(obj.ToString())
				.Append(" ");
		}
		Console.WriteLine(sb.ToString());
	}

	public static void LogF(string format, params object[] objs){
		Console.WriteLine(string.Format(format,objs));
	}
}
