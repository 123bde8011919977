/*
 * Runs the InstallUtil stub under mono as a separate process on a copy of CustomActions.dll. Both
 * the Vault Server setup and the add-in setup then go through one install and one uninstall, using
 * the host's parameter parsing and state file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CustomActions.Tests
{
	public class InstallUtilTests
	{
		static int InstallUtil(string temp, params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtil.exe");
			// Each argument is quoted so that paths and values with spaces stay one argument.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
			info.UseShellExecute = false;
			// The child's TEMP decides where vault_install.log is written, so the log is read back
			// from this folder.
			info.EnvironmentVariables["TEMP"] = temp;
			using (Process process = Process.Start(info))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void InstallThenUninstall_RunsBothSetupsUnderTheHost()
		{
			string dll = Path.Combine(Host.NewFolder(), "CustomActions.dll");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomActions.dll"), dll);
			// mmsseclib.dll goes beside the copied assembly, and the .InstallState file also lands
			// in this fresh folder.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mmsseclib.dll"), Path.Combine(Path.GetDirectoryName(dll), "mmsseclib.dll"));
			string state = Path.ChangeExtension(dll, ".InstallState");

			string vs = Host.NewFolder();
			Process.Start(Path.Combine(Host.Root, "stubs/vs/register"), vs).WaitForExit();
			string common = Path.Combine(vs, "PrivateAssemblies/Microsoft.TeamFoundation.OfficeIntegration.Common.dll");
			string shipped = File.ReadAllText(common);

			string target = Host.VaultFolders();
			Host.AddInPayload(target);

			string temp = Host.NewFolder();
			using (SqlServer sql = new SqlServer())
			{
				Assert.Equal(0, InstallUtil(temp, "/PARAMS=1", "/DBINSTANCE=" + sql.Instance, "/SQLPW=" + SqlServer.SaPassword, "/ADMINPW=pw", "/TARGETDIR=" + target, dll));
				Assert.True(File.Exists(state));
				Assert.True(File.Exists(Path.Combine(target, "Web.config")));
				Assert.Equal("1.1.0.0", sql.Scalar("SELECT schemaversion FROM tblschemaversions"));
				Assert.Equal("payload ProjectBin/Microsoft.TeamFoundation.OfficeIntegration.Common.dll", File.ReadAllText(common));
				Assert.Contains("Install completed successfully.", File.ReadAllText(Path.Combine(temp, "vault_install.log")));

				// Uninstall passes only /u and the assembly, and the host reads the state file
				// back and deletes it.
				Assert.Equal(0, InstallUtil(temp, "/u", dll));
				Assert.False(File.Exists(state));
				Assert.Equal(shipped, File.ReadAllText(common));
				Assert.Equal(new[] { "/setup", "/setup" }, File.ReadAllLines(Path.Combine(vs, "devenv.log")));
			}
		}
	}
}
