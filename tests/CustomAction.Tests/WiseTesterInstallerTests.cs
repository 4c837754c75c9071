/*
 * Each test runs the custom action the way the setup does: a child mono process runs the
 * InstallUtil host against CustomAction.dll in a fresh install folder. HOME and mono's registry
 * path point into a per-test temporary root, so folders created there act as the registry keys the
 * action finds. The tests then read back the add-in files written under that home folder, or check
 * that none are left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace CustomAction.Tests
{
	// Each test runs the custom action as the setup does, through the InstallUtil stand-in under
	// mono, with its own home folder, registry and install folder.
	public class WiseTesterInstallerTests : IDisposable
	{
		static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// The random name is per instance, and xUnit builds a new instance for each test, so every
		/// test gets its own root, which Dispose deletes with everything under it.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		string Home => Path.Combine(root, "home");
		string InstallFolder => Path.Combine(root, "install");
		string Addin(string year) => Path.Combine(Home, "Visual Studio " + year, "Addins", "WiseTester.Addin");

		public WiseTesterInstallerTests()
		{
			Directory.CreateDirectory(Home);
			Directory.CreateDirectory(InstallFolder);
			// The template add-in file sits beside the action's assembly; test one checks that it
			// is left unchanged.
			foreach (string file in new[] { "CustomAction.dll", "WiseTester.Addin" })
				File.Copy(Path.Combine(BuildFolder, file), Path.Combine(InstallFolder, file));
		}

		public void Dispose() => Directory.Delete(root, true);

		void AddVersions(params string[] versions)
		{
			foreach (string version in versions)
				Directory.CreateDirectory(Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "visualstudio", version));
		}

		int Run(string switches = "")
		{
			// The assembly stays last because the host treats the final argument as the assembly,
			// so switches such as "/u" go before it, and /AssemblyName=WiseTester reaches the
			// installer's Context.Parameters.
			var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} /AssemblyName=WiseTester \"{2}\"",
				Path.Combine(BuildFolder, "InstallUtil.exe"), switches, Path.Combine(InstallFolder, "CustomAction.dll")));
			start.UseShellExecute = false;
			start.EnvironmentVariables["HOME"] = Home;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
			// The registry folders are created with lowercase names; mono's "all" IO mapping
			// resolves paths without regard to case.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				// The host returns 0 on success and 1 when it catches any exception, including a
				// failed install after rollback.
				return process.ExitCode;
			}
		}

		string[] Values(string year)
		{
			var document = new XmlDocument();
			document.Load(Addin(year));
			var namespaces = new XmlNamespaceManager(document.NameTable);
			namespaces.AddNamespace("d", "http://schemas.microsoft.com/AutomationExtensibility");
			// The "d" prefix is needed because the elements sit in a default namespace. A missing
			// element makes SelectSingleNode return null, which fails here.
			return new[] { "HostApplication/d:Version", "Addin/d:Assembly", "ToolsOptionsPage/d:Category/d:SubCategory/d:Assembly" }
				.Select(path => document.SelectSingleNode("/d:Extensibility/d:" + path, namespaces).InnerText).ToArray();
		}

		[Fact]
		public void Install_WritesAnAddinFileForEachVersionFound()
		{
			AddVersions("8.0", "9.0");
			string template = File.ReadAllText(Path.Combine(InstallFolder, "WiseTester.Addin"));

			Assert.Equal(0, Run());

			string dll = Path.Combine(InstallFolder, "WiseTester.dll"), options = Path.Combine(InstallFolder, "GUIControls.dll");
			// Per these asserts, version 8.0 maps to the 2005 folder and 9.0 to 2008.
			Assert.Equal(new[] { "8.0", dll, options }, Values("2005"));
			Assert.Equal(new[] { "9.0", dll, options }, Values("2008"));
			Assert.Equal(template, File.ReadAllText(Path.Combine(InstallFolder, "WiseTester.Addin")));
		}

		[Fact]
		public void Install_WithNoVersionFound_MakesNoAddinsFolder()
		{
			Assert.Equal(0, Run());

			Assert.Empty(Directory.GetDirectories(Home, "Visual Studio*"));
		}

		[Fact]
		public void Uninstall_DeletesTheAddinFiles()
		{
			AddVersions("8.0", "9.0");
			Assert.Equal(0, Run());

			Assert.Equal(0, Run("/u"));

			Assert.False(File.Exists(Addin("2005")));
			Assert.False(File.Exists(Addin("2008")));
		}

		[Fact]
		public void Uninstall_SucceedsWhenAnAddinFileWasDeletedByHand()
		{
			AddVersions("8.0", "9.0");
			Assert.Equal(0, Run());
			File.Delete(Addin("2005"));

			Assert.Equal(0, Run("/u"));

			Assert.False(File.Exists(Addin("2008")));
		}

		[Fact]
		public void Rollback_WhenTheAddinFileLacksAnElement_LeavesNoAddinFile()
		{
			AddVersions("9.0");
			// This template has no ToolsOptionsPage element, so the install throws, the host runs
			// Rollback and exits nonzero.
			File.WriteAllText(Path.Combine(InstallFolder, "WiseTester.Addin"),
				"<Extensibility xmlns=\"http://schemas.microsoft.com/AutomationExtensibility\"><HostApplication><Version/></HostApplication><Addin><Assembly/></Addin></Extensibility>");

			Assert.NotEqual(0, Run());

			Assert.False(File.Exists(Addin("2008")));
		}
	}
}
