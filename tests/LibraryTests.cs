/*
 * Tests the builder library's project, source document and virtual machine classes against real
 * files in a fresh TempDir per test. Project files are written with "\n" and stored with "\r\n"
 * line ends, then loaded, saved, built or compiled. The tests assert on parsed fields, file
 * contents and the text that StringPrinter gathers from the engine. Several tests reuse one Bp2VM
 * across compile, build, read and execute calls, so output is cleared before a check that looks
 * only at the next run.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using bp2builder;
using bp2builder.InterOp;
using Xunit;

namespace bp2.Tests
{
	public class LibraryTests
	{
		/// <summary>
		/// Shared header for project files. OutDir is relative and BuildModule is true, so a build
		/// writes out/demo.mod beside the project file.
		/// </summary>
		private const string Settings = "B++ Project\n[Settings]\nName=demo\nOutDir=out\nDestFile=demo.mod\nBuildModule=True\n";

		/// <summary>
		/// Sets the printer, the location and empty Sources and Modules lists before Load, as the
		/// refusal test also does by hand; errors may be null.
		/// </summary>
		private static Bp2Project Load(string file, Bp2Printer errors)
		{
			Bp2Project project = new Bp2Project();
			project.ErrorPrinter = errors;
			project.Location = file;
			project.Sources = new ArrayList();
			project.Modules = new ArrayList();
			project.Load();
			return project;
		}

		/// <summary>
		/// Fails the test at once if compilation fails. Debug info is turned on for every text
		/// compiled here.
		/// </summary>
		private static Bp2VM Compile(string source, StringPrinter output, StringPrinter errors, StringPrinter debug)
		{
			Bp2VM vm = new Bp2VM(output);
			vm.ErrorPrinter = errors;
			vm.DebugPrinter = debug;
			vm.GenerateDebugInfo = true;
			Assert.True(vm.CompileText(source));
			return vm;
		}

		[Fact]
		public void ProjectFileLoadsWithAbsolutePathsAndSavesThemRelative()
		{
			using (TempDir dir = new TempDir())
			{
				// The module exists but is empty. Its absolute path goes into [Modules] and must
				// come back relative ("lib/x y.mod") when saved.
				string module = dir.Write("lib/x y.mod", "");
				string file = dir.Write("demo.bpj", Settings + "IncludeDirs=inc\nCreateDebugInfo=True\n[Defines]\nGREETING=hi\n[Sources]\nsrc dir/a.bpp\n[Modules]\n" + module + "\n");
				Bp2Project project = Load(file, null);
				// A freshly loaded project is not marked Changed.
				Assert.False(project.Changed);
				Assert.Equal("demo", project.Name);
				// OutDir is resolved against the project file's folder.
				Assert.Equal(dir.Path + "/out", project.OutDir);
				Assert.True(project.BuildModule && project.CreateDebugInfo);
				Assert.Equal("inc", project.IncDirs);
				Assert.Equal("GREETING=hi\r\n", project.Defines);
				Assert.Equal(dir.Path + "/src dir/a.bpp", ((Bp2SourceDoc)project.Sources[0]).Location);
				Assert.Same(project, ((Bp2SourceDoc)project.Sources[0]).OwnerProject);
				// Entries under [Modules] load with DocType Module.
				Assert.Equal(Bp2Doc.DocTypes.Module, ((Bp2Doc)project.Modules[0]).DocType);

				project.Name = "renamed";
				Assert.True(project.Save());
				string saved = File.ReadAllText(file);
				// Save writes "\r\n" line ends and paths relative to the project file, including
				// names with spaces.
				Assert.Contains("Name=renamed\r\nOutDir=out\r\n", saved);
				Assert.Contains("[Sources]\r\nsrc dir/a.bpp\r\n[Modules]\r\nlib/x y.mod\r\n", saved);
				Assert.Equal("renamed", Load(file, null).Name);
				// Names that look escaped are kept as they are.
				string escaped = dir.Write("a%41/p.bpj", "B++ Project\n[Sources]\nb%20c.bpp\n");
				// The folder "a%41" and the file "b%20c.bpp" are joined literally, not unescaped.
				Assert.Equal(dir.Path + "/a%41/b%20c.bpp", ((Bp2Doc)Load(escaped, null).Sources[0]).Location);
			}
		}

		[Fact]
		public void AFileThatIsNotAProjectIsRefusedAndReported()
		{
			using (TempDir dir = new TempDir())
			{
				StringPrinter errors = new StringPrinter();
				Bp2Project project = new Bp2Project();
				project.ErrorPrinter = errors;
				project.Location = dir.Write("other.txt", "hello\n");
				project.Sources = new ArrayList();
				project.Modules = new ArrayList();
				// A file without the project header is refused and the error names its path.
				Assert.False(project.Load());
				Assert.Contains("Error parsing " + project.Location, errors.ToString());
				// A missing file also makes Load return false, with an error that names it.
				project.Location = dir.Path + "/missing.bpj";
				Assert.False(project.Load());
				Assert.Contains("missing.bpj", errors.ToString());
			}
		}

		[Fact]
		public void BuildWritesTheModuleThatASecondProjectCallsInto()
		{
			using (TempDir dir = new TempDir())
			{
				// WHO is not declared in the source; it comes from the project's [Defines].
				dir.Write("a/hello.bpp", "// a greeting\nhello()\n{\n\tprint(\"hello from \", WHO, \"\\n\");\n}\n");
				dir.Write("a/main.bpp", "main() {\n\thello();\n\treturn 7;\n}\n");
				string fileA = dir.Write("a/a.bpj", Settings + "[Defines]\nWHO=a\n[Sources]\nhello.bpp\nmain.bpp\n[Modules]\n");
				StringPrinter output = new StringPrinter(), errors = new StringPrinter();
				Bp2VM vm = new Bp2VM(output);
				vm.ErrorPrinter = errors;
				Bp2Project a = Load(fileA, errors);
				a.VM = vm;
				((Bp2SourceDoc)a.Sources[1]).Text = "main() {\n\thello();\n\treturn 8;\n}\n";
				((Bp2SourceDoc)a.Sources[1]).Changed = true;
				Assert.True(a.Build(), errors.ToString());
				Assert.Contains("return 8;", File.ReadAllText(dir.Path + "/a/main.bpp"));
				// In this output the compile message for main.bpp, the last source, is directly
				// followed by the build summary.
				Assert.Contains("Compile " + dir.Path + "/a/main.bpp.\nBuild done.\n", output.ToString());
				Assert.True(File.Exists(dir.Path + "/a/out/demo.mod"));
				// Execute with no name runs main, so IntResult is 8 from the edited text.
				Assert.True(vm.Execute());
				Assert.Equal(8, vm.IntResult);
				Assert.Contains("hello from a\r\n", output.ToString());

				dir.Write("b/main.bpp", "main() {\n\tprint(\"b: \");\n\thello();\n}\n");
				// Project b has no OutDir or BuildModule and names a's module by a path relative
				// to b's folder.
				string fileB = dir.Write("b/b.bpj", "B++ Project\n[Settings]\nName=b\n[Defines]\nWHO=b\n[Sources]\nmain.bpp\n[Modules]\n../a/out/demo.mod\n");
				Bp2Project b = Load(fileB, errors);
				b.VM = vm;
				// Cleared so the StartsWith check sees the module being read first.
				output.Text.Clear();
				Assert.True(b.Build(), errors.ToString());
				Assert.StartsWith("Read module " + dir.Path + "/a/out/demo.mod", output.ToString());
				Assert.True(vm.Execute());
				// The module's hello prints "b", the value that project b defines for WHO.
				Assert.EndsWith("b: hello from b\r\n", output.ToString());
			}
		}

		[Fact]
		public void BuildReportsEveryFailure()
		{
			using (TempDir dir = new TempDir())
			{
				string file = dir.Write("p.bpj", Settings + "[Sources]\nbad.bpp\n[Modules]\n");
				dir.Write("bad.bpp", "main() {\n\tprint(\"x\");\n\nother() {\n");
				StringPrinter errors = new StringPrinter();
				Bp2Project project = Load(file, errors);
				// Without a VM, Build fails with a message.
				Assert.False(project.Build());
				Assert.Contains("Virtual machine not available", errors.ToString());
				Bp2VM vm = new Bp2VM(null);
				vm.ErrorPrinter = errors;
				project.VM = vm;
				Assert.False(project.Build());
				// Compile errors use the form "file(line): error: text", and the build adds which
				// source failed.
				Assert.Contains(dir.Path + "/bad.bpp(1): error: '{' without '}'", errors.ToString());
				Assert.Contains("Error while compiling source file " + dir.Path + "/bad.bpp", errors.ToString());
				// A failed build leaves the project needing a build.
				Assert.True(project.NeedsBuild);

				// The project file itself is not a module, so loading it fails and is reported.
				project.Modules.Add(new Bp2SourceDoc { Location = file });
				Assert.False(project.Build());
				Assert.Contains("Error while loading module " + file, errors.ToString());
			}
		}

		[Fact]
		public void SourceDocumentsLoadAndSaveWindows1252AndFollowTheirEditor()
		{
			using (TempDir dir = new TempDir())
			{
				string file = Path.Combine(dir.Path, "s.bpp");
				File.WriteAllBytes(file, new byte[] { (byte)'c', 0xE9, (byte)'\n' });
				Bp2SourceDoc doc = new Bp2SourceDoc();
				doc.Location = file;
				Assert.True(doc.Load());
				// Changed is cleared by hand before the editor is attached.
				doc.Changed = false;
				Assert.Equal("c\u00e9\n", doc.Text);
				TextBox editor = new TextBox();
				// Attaching the editor does not mark the document changed; editing its text does.
				doc.Editor = editor;
				Assert.False(doc.Changed);
				editor.Text = "\u00e9t\u00e9\n";
				Assert.True(doc.Changed);
				Assert.True(doc.Save());
				Assert.False(doc.Changed);
				// Save encodes é back to 0xE9 and keeps "\n" without adding "\r".
				Assert.Equal(new byte[] { 0xE9, (byte)'t', 0xE9, (byte)'\n' }, File.ReadAllBytes(file));

				// ToggleBreakpoint returns true when it adds a line and false when it removes it.
				Assert.True(doc.ToggleBreakpoint(2));
				Assert.Equal(new object[] { 2 }, doc.Breakpoints.ToArray());
				Assert.False(doc.ToggleBreakpoint(2));
				Assert.Empty(doc.Breakpoints);

				StringPrinter errors = new StringPrinter();
				doc.ErrorPrinter = errors;
				// A folder that does not exist makes both Load and Save fail, and the error names
				// the path.
				doc.Location = dir.Path + "/none/s.bpp";
				Assert.False(doc.Load());
				Assert.False(doc.Save());
				Assert.Contains("none", errors.ToString());
			}
		}

		[Fact]
		public void DocumentNamesComeFromTheLocation()
		{
			using (TempDir dir = new TempDir())
			{
				Bp2SourceDoc doc = new Bp2SourceDoc();
				// Backslashes are turned into "/", and only the last dot splits the extension.
				doc.Location = dir.Path + "\\lib\\Main.code.bpp";
				Assert.Equal("Main.code.bpp", doc.FileName);
				Assert.Equal(dir.Path + "/lib", doc.FileDir);
				Assert.Equal("bpp", doc.Extension);
				Assert.Equal("Main.code", doc.ShortName);
				Assert.Equal("Main.code.bpp", doc.ToString());
				// Equality ignores case in the location.
				Assert.Equal(new Bp2SourceDoc { Location = dir.Path + "/LIB/main.CODE.bpp" }, doc);

				dir.Write("lib/taken.bpp", "");
				// A name already taken in the folder, or an empty name, is refused.
				Assert.False(doc.Rename("taken.bpp"));
				Assert.False(doc.Rename(""));
				// A leading backslash is dropped and the file stays in the same folder.
				Assert.True(doc.Rename("\\other.bpp"));
				Assert.Equal(dir.Path + "/lib/other.bpp", doc.Location);
				// A trailing dot gives an empty extension, and a document without a location has
				// an empty FileDir.
				Assert.Equal("", new Bp2SourceDoc { Location = "noext." }.Extension);
				Assert.Equal("", new Bp2SourceDoc().FileDir);
			}
		}

		[Fact]
		public void CompileShowsInfoAndCodeAndKeepsThePredefinedSymbols()
		{
			StringPrinter output = new StringPrinter(), errors = new StringPrinter(), debug = new StringPrinter();
			Bp2VM vm = new Bp2VM(output);
			vm.ErrorPrinter = errors;
			vm.DebugPrinter = debug;
			// ShowInfo prints a line per compiled function to output; ShowDecode prints each
			// compiled line to debug.
			vm.ShowInfo = true;
			vm.ShowDecode = true;
			// Symbols are "\r\n"-separated; EMPTY has no value and prints nothing, so the run
			// prints "{\"}B++5".
			vm.PredefinedSymbols = "NAME = B++\r\nEMPTY\r\n";
			Assert.True(vm.CompileText("main()\n{\n\tprint(\"{\\\"}\", NAME, EMPTY, 5);\n}\nsecond() { print(-1); }\n"));
			Assert.Contains("Compiled function main.\r\nCompiled function second.\r\n", output.ToString());
			// Decoded lines read: function name, line number, source text.
			Assert.Contains("main    3  print(\"{\\\"}\", NAME, EMPTY, 5);\r\n", debug.ToString());
			Assert.Contains("second    5  print(-1);", debug.ToString());
			output.Text.Clear();
			Assert.True(vm.Execute());
			Assert.Equal("{\"}B++5", output.ToString());

			// Compiled text is named "text" in errors.
			Assert.False(vm.CompileText("}\n"));
			Assert.Contains("text(1): error: '}' without '{'", errors.ToString());
			Assert.False(vm.CompileFile("/no/such/file.bpp"));
			Assert.Contains("/no/such/file.bpp(0): error", errors.ToString());
		}

		[Fact]
		public void ExecuteRunsAFunctionWithArgumentsAndInput()
		{
			StringPrinter output = new StringPrinter(), errors = new StringPrinter();
			Bp2VM vm = Compile("main() {\n\tgreet();\n\treturn 3;\n}\ngreet() {\n\tprint(argv[1], \" \", gets(), getc(), \"!\\n\");\n\treturn 42;\n\tprint(\"not reached\");\n}\nbad() {\n\tprint(argv[5]);\n}\n", output, errors, null);
			// gets takes "Ada" and getc takes 'x' from "xy", leaving "y" and "z" queued.
			vm.SetCurrentInput(new StringInput("Ada", "xy", "z"));
			// argv[1] is "Hello", the second element given.
			Assert.True(vm.Execute("main", new[] { "prog", "Hello" }));
			Assert.Equal("Hello Adax!\r\n", output.ToString());
			// IntResult is main's 3; greet's 42 is not kept.
			Assert.Equal(3, vm.IntResult);
			// greet runs directly and its return ends it before "not reached".
			Assert.True(vm.Execute("greet", new[] { "p", "Hi" }));
			Assert.Equal(42, vm.IntResult);

			Assert.False(vm.Execute("bad"));
			Assert.Contains("text(11): error: 'argv[5]' has no value", errors.ToString());
			Assert.False(vm.Execute("nothing"));
			Assert.Contains("function nothing not found", errors.ToString());
		}

		[Fact]
		public void ModulesAreWrittenAndReadAndReinitForgets()
		{
			using (TempDir dir = new TempDir())
			{
				StringPrinter output = new StringPrinter(), errors = new StringPrinter();
				Bp2VM vm = Compile("main() {\n\tprint(\"from module\");\n}\n", output, errors, null);
				string module = dir.Path + "/m.mod";
				// A module cannot be written into a folder that does not exist.
				Assert.True(vm.WriteModule(module));
				Assert.False(vm.WriteModule(dir.Path + "/none/m.mod"));
				// Reinit drops the compiled code, so Execute then fails.
				vm.Reinit();
				Assert.False(vm.Execute());
				// Source text is not a module and is refused, as is a missing file.
				Assert.False(vm.ReadModule(dir.Write("other.txt", "main() {\n}\n")));
				Assert.False(vm.ReadModule(dir.Path + "/none.mod"));
				Assert.False(vm.Execute());
				Assert.True(vm.ReadModule(module));
				Assert.True(vm.Execute());
				Assert.Equal("from module", output.ToString());
			}
		}

		[Fact]
		public void EnvironmentAndVersion()
		{
			// Values round-trip, including non-ASCII ones; a name never set gives null.
			Bp2VM.setEnv("INCLUDE", "/inc;/usr/inc");
			Assert.Equal("/inc;/usr/inc", Bp2VM.getEnv("INCLUDE"));
			Bp2VM.setEnv("INCLUDE", "\u00e9\u4e2d");
			Assert.Equal("\u00e9\u4e2d", Bp2VM.getEnv("INCLUDE"));
			Assert.Null(Bp2VM.getEnv("NO_SUCH_NAME"));
			Assert.True(Bp2VM.GetBppVersion() > 0);
		}

		[Fact]
		public void DebugCallbacksStopAtLinesAndAFalseWaitEndsTheRun()
		{
			StringPrinter output = new StringPrinter(), errors = new StringPrinter(), debug = new StringPrinter();
			Bp2VM vm = Compile("main() {\n\tprint(\"a\");\n\tprint(\"b\");\n\tprint(\"c\");\n}\n", output, errors, debug);
			string lines = "", waits = "";
			bool breakNow = false, goOn = true;
			vm.SetLineChangedFunc((p, file, line) => { lines += Marshal.PtrToStringAnsi(file) + line; return line == 3; });
			// Returns true once after a wait sets breakNow, so the next line stops too.
			vm.SetBreakRequestFunc(p => { bool b = breakNow; breakNow = false; return b; });
			vm.SetDbgWaitFunc(p => { waits += output; breakNow = true; return goOn; });
			// Trace prints each line as "text(line): source" to debug.
			vm.Trace = true;
			Assert.True(vm.Execute());
			Assert.Equal("text2text3text4", lines);
			Assert.Equal("aab", waits);
			Assert.Contains("text(3): print(\"b\");\r\n", debug.ToString());

			// A wait that returns false ends the run after "a", and Execute returns false.
			goOn = false;
			breakNow = false;
			output.Text.Clear();
			Assert.False(vm.Execute());
			Assert.Equal("a", output.ToString());

			// Cancel during the wait ends the run even though the wait returns true.
			vm.SetDbgWaitFunc(p => { vm.Cancel(); return true; });
			breakNow = false;
			output.Text.Clear();
			Assert.False(vm.Execute());
			Assert.Equal("a", output.ToString());
		}
	}
}
