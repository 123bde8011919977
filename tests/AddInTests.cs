/*
 * Checks the add-in installer against a fake Visual Studio folder. Each test registers a fresh
 * folder through stubs/vs/register, places a payload in a fresh TARGETDIR, and drives Install,
 * Commit, Uninstall and Rollback directly, passing one state Hashtable between the steps. Results
 * are read from the files under PrivateAssemblies and from devenv.log.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CustomActions.Tests
{
	public class AddInTests
	{
		const string Common = "Microsoft.TeamFoundation.OfficeIntegration.Common.dll";
		const string VsKey = @"Software\Microsoft\VisualStudio\9.0";
		const string Project = "Microsoft.TeamFoundation.OfficeIntegration.Project.dll";
		readonly string _vs = Host.NewFolder();
		readonly string _target = Host.NewFolder();
		readonly string _assemblies;

		public AddInTests()
		{
			// Mono keeps the registry that a process has read, so the key is set here as well.
			Process.Start(Path.Combine(Host.Root, "stubs/vs/register"), _vs).WaitForExit();
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VsKey))
				key.SetValue("InstallDir", _vs);
			_assemblies = Path.Combine(_vs, "PrivateAssemblies");
			Host.AddInPayload(_target);
		}

		/// <summary>
		/// Each step gets a new installer with only TARGETDIR set, so the state Hashtable is all
		/// that carries over from one step to the next.
		/// </summary>
		CustomActionsInstaller NewInstaller()
		{
			return Host.WithContext(new CustomActionsInstaller(), "TARGETDIR=" + _target);
		}

		string Shipped(string name)
		{
			return File.ReadAllText(Path.Combine(_assemblies, name));
		}

		string[] DevenvRuns()
		{
			string log = Path.Combine(_vs, "devenv.log");
			// The log is absent until devenv first runs, and that reads as no runs at all.
			return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
		}

		[Fact]
		public void InstallCommitUninstall_ReplaceAndRestoreTheAssemblies()
		{
			string original = Shipped(Common);
			Hashtable state = new Hashtable();
			NewInstaller().Install(state);

			Assert.Equal("payload ProjectBin/" + Common, Shipped(Common));
			Assert.Equal("payload ProjectBin/" + Project, Shipped(Project));
			Assert.Equal(original, Shipped(Common + ".Original.dll"));
			Assert.Equal("payload psm_oms.dll", Shipped("psm_oms.dll"));
			Assert.Equal("payload Interop.ProductStudio.dll", Shipped("Interop.ProductStudio.dll"));

			NewInstaller().Commit(state);
			// Commit runs devenv once with /setup, and Uninstall later adds a second run.
			Assert.Equal(new[] { "/setup" }, DevenvRuns());

			NewInstaller().Uninstall(state);
			Assert.Equal(original, Shipped(Common));
			// After Uninstall exactly the two shipped files remain: the .Original.dll copy and the
			// extra payload DLLs are gone.
			Assert.Equal(new[] { Common, Project }, Array.ConvertAll(Directory.GetFiles(_assemblies), Path.GetFileName));
			Assert.Equal(new[] { "/setup", "/setup" }, DevenvRuns());
		}

		[Fact]
		public void Install_RefusesWithoutItsPrerequisites()
		{
			string devenv = Path.Combine(Host.NewFolder(), "devenv");
			// A copy of sleep named devenv gives a process that GetProcessesByName("devenv")
			// finds; the loop waits up to 50 × 100 ms = 5 s for it to appear before Install must
			// refuse.
			File.Copy("/bin/sleep", devenv);
			Process.Start("chmod", "+x " + devenv).WaitForExit();
			using (Process running = Process.Start(devenv, "30"))
			{
				for (int i = 0; i < 50 && Process.GetProcessesByName("devenv").Length == 0; i++)
					System.Threading.Thread.Sleep(100);
				Assert.Throws<InstallException>(() => NewInstaller().Install(new Hashtable()));
				running.Kill();
				running.WaitForExit();
			}
			// The refusal came before the shipped Common assembly was moved aside.
			Assert.False(File.Exists(Path.Combine(_assemblies, Common + ".Original.dll")));

			File.Delete(Path.Combine(_assemblies, Common));
			Assert.Throws<InstallException>(() => NewInstaller().Install(new Hashtable()));
			// With Common missing, the installer refuses and leaves Project where it was.
			Assert.Equal(new[] { Project }, Array.ConvertAll(Directory.GetFiles(_assemblies), Path.GetFileName));

			Registry.LocalMachine.DeleteSubKeyTree(VsKey);
			Assert.Throws<InstallException>(() => NewInstaller().Install(new Hashtable()));
		}

		[Fact]
		public void Rollback_RevertsAFailedInstall()
		{
			string original = Shipped(Common);
			File.Delete(Path.Combine(_target, "psm_oms.dll"));
			Hashtable state = new Hashtable();
			// With psm_oms.dll gone from the payload, Install fails with an IOException, and
			// Rollback must then leave both shipped files as they were.
			Assert.ThrowsAny<IOException>(() => NewInstaller().Install(state));

			NewInstaller().Rollback(state);

			Assert.Equal(original, Shipped(Common));
			Assert.Equal(new[] { Common, Project }, Array.ConvertAll(Directory.GetFiles(_assemblies), Path.GetFileName));

			// A custom assembly missing from the payload fails after its shipped file was moved aside.
			original = Shipped(Project);
			Host.AddInPayload(_target);
			File.Delete(Path.Combine(_target, "ProjectBin", Project));
			// The same state Hashtable serves this second attempt and its rollback.
			Assert.Throws<InstallException>(() => NewInstaller().Install(state));

			NewInstaller().Rollback(state);

			Assert.Equal(original, Shipped(Project));
			Assert.Equal(new[] { Common, Project }, Array.ConvertAll(Directory.GetFiles(_assemblies), Path.GetFileName));
		}
	}
}
