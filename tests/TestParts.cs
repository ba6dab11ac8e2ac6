using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using bp2builder.InterOp;
using Xunit;

// The IDE's parts pump Windows Forms events and share one engine: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bp2.Tests
{
	/// <summary>
	/// A printer that keeps what the engine prints.
	/// </summary>
	public class StringPrinter : Bp2Printer
	{
		public StringBuilder Text = new StringBuilder();

		public override void DoPrint(string txt)
		{
			Text.Append(txt);
		}

		public override string ToString()
		{
			return Text.ToString();
		}
	}

	/// <summary>
	/// An input that hands out the given lines, and their characters.
	/// </summary>
	public class StringInput : Bp2Input
	{
		private Queue<string> _lines;

		public StringInput(params string[] lines)
		{
			_lines = new Queue<string>(lines);
		}

		public override string DoGetString()
		{
			return _lines.Dequeue();
		}

		public override char DoGetChar()
		{
			string line = _lines.Dequeue();
			if (line.Length > 1)
				_lines.Enqueue(line.Substring(1));
			return line[0];
		}
	}

	/// <summary>
	/// A new folder for one test's files, removed with it.
	/// </summary>
	public class TempDir : IDisposable
	{
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bp2-" + Guid.NewGuid().ToString("N"));

		public TempDir()
		{
			Directory.CreateDirectory(Path);
		}

		public string Write(string name, string text)
		{
			string file = System.IO.Path.Combine(Path, name);
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
			File.WriteAllText(file, text.Replace("\n", "\r\n"));
			return file;
		}

		public void Dispose()
		{
			Directory.Delete(Path, true);
		}
	}

	public static class Private
	{
		public static object Get(object o, string field)
		{
			return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static object Call(object o, Type type, string method, params object[] args)
		{
			return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}
	}
}
