/*
 * Drives the Vault Server installer against a fresh stub SQL Server, then checks the database,
 * registry, written files and vault_install.log. Install returns any exception instead of
 * throwing, so a test can assert on a failure and still read the log. Modal dialogs are answered
 * through Dialogs, and a test that creates none expects the install to show none.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using VaultLib;
using VaultService;
using Xunit;

namespace CustomActions.Tests
{
	public class VaultServerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test has its own server, TEMP folder and
		/// install folders, and Dispose stops the server.
		/// </summary>
		readonly SqlServer _sql = new SqlServer();
		readonly string _temp = Host.NewFolder();
		readonly string _target = Host.VaultFolders();

		public VaultServerTests()
		{
			// Clears whatever an earlier test's install wrote to the registry; false lets the call
			// pass when the key is absent.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DorlaRen", false);
		}

		public void Dispose()
		{
			_sql.Dispose();
		}

		Exception Install(SqlServer sql, params string[] args)
		{
			// The installer writes vault_install.log under TEMP, which is where Log reads it.
			Environment.SetEnvironmentVariable("TEMP", _temp);
			// Defaults come first and WithContext assigns in order, so a test's own pair wins:
			// with SQLPW=wrong the context ends with SQLPW=wrong.
			string[] defaults = { "TARGETDIR=" + _target, "DBINSTANCE=" + sql.Instance, "SQLPW=" + SqlServer.SaPassword };
			Installer1 installer = Host.WithContext(new Installer1(), defaults.Concat(args).ToArray());
			return Host.Run(() => installer.Install(new Hashtable()));
		}

		string Log
		{
			get { return File.ReadAllText(Path.Combine(_temp, "vault_install.log")); }
		}

		void Execute(string sql)
		{
			using (SqlConnection conn = _sql.Connect("sgvault"))
				new SqlCommand(sql, conn).ExecuteNonQuery();
		}

		bool VaultDatabaseExists()
		{
			return Convert.ToInt32(_sql.Scalar("SELECT count(*) FROM sysdatabases WHERE name = 'sgvault'", "master")) == 1;
		}

		[Fact]
		public void SkipCustomAction_ShowsItsMessageAndChangesNothing()
		{
			Dialogs dialogs;
			// Even with skipcustomaction=true one message box appears; answering it OK lets the
			// install return without error.
			using (dialogs = new Dialogs(Dialogs.Answer(DialogResult.OK)))
				Assert.Null(Install(_sql, "skipcustomaction=true"));

			Assert.Equal(new[] { "DorlaRen Vault Server Installation" }, dialogs.Titles);
			Assert.Contains("Starting Custom Action Install()", Log);
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorlaRen\Vault Server"));
			Assert.Empty(Directory.GetFileSystemEntries(_target));
			Assert.False(VaultDatabaseExists());
		}

		[Fact]
		public void SilentNewInstall_CreatesTheDatabaseAndWritesItsFiles()
		{
			// No Dialogs here, because with PARAMS=1 the install must show no modal dialog or
			// ShowDialog would block the test. The quote and space in the password check that it
			// is passed on intact.
			Assert.Null(Install(_sql, "PARAMS=1", "ADMINPW=Adm'n pw1"));

			Assert.Equal("1.1.0.0", _sql.Scalar("SELECT schemaversion FROM tblschemaversions"));
			Assert.Equal(VaultUserCrypt.HashPassword("admin", "Adm'n pw1"), _sql.Scalar("SELECT password FROM tblusers WHERE userid = 1 AND login = 'admin'"));
			Assert.StartsWith("<RSAKeyValue><Modulus>", (string)_sql.Scalar("SELECT keyinfo FROM tblvaultsettings"));
			using (SqlConnection conn = _sql.Connect("sgvault"))
			using (SqlDataReader reader = new SqlCommand("SELECT rootname, fullpathhash, mergeablefileext FROM tblrepositories WHERE name = 'Default Repository'", conn).ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.Equal("$", reader.GetString(0));
				// The root "$" is stored with the same hash that Misc computes.
				Assert.Equal(Misc.GetStringHashCode("$"), reader.GetInt32(1));
				Assert.Equal(VaultServiceSystem.GetVaultResourceString("MergeableFileExtensions"), reader.GetString(2));
			}
			// Opening a connection as sgvaultuser proves the login got the admin password.
			using (_sql.Connect("sgvault", "sgvaultuser", "Adm'n pw1")) { }

			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorlaRen\Vault Server");
			Assert.NotEmpty((string)key.GetValue("CryptoInitVector"));
			Assert.NotEmpty((string)key.GetValue("CryptoKey"));

			string webConfig = File.ReadAllText(_target + "Web.config");
			Assert.DoesNotMatch("XXXXXXXX|SSSSSSSS|DDDDDDDD|UUUUUUUU|PPPPPPPP|SQLSERVERMODE", webConfig);
			XmlDocument web = new XmlDocument();
			web.LoadXml(webConfig);
			// VaultCrypto derives a fixed IV from its text, so the same plaintext under the
			// registry's IV and key gives the same ciphertext, and the two values compare
			// directly.
			Assert.Equal(VaultServiceSystem.EncryptVaultString("Adm'n pw1"), web.SelectSingleNode("//add[@key='EncryptedPassword']/@value").Value);
			Assert.Contains("UID=sgvaultuser", web.SelectSingleNode("//add[@key='ConnectionString']/@value").Value);

			// The shadow folder's config is encrypted under the placeholder strings themselves,
			// used as IV and key.
			VaultCrypto shadowCrypto = new VaultCrypto("SHADOW_FOLDER_IV_PLACEHOLDER", "SHADOW_FOLDER_KEY_PLACEHOLDER");
			XmlDocument shadow = new XmlDocument();
			shadow.Load(Path.Combine(_target, "../VaultShadowFolder/VaultShadowFolder.config"));
			Assert.Equal(shadowCrypto.Encrypt("admin"), shadow.SelectSingleNode("//Login").InnerText);
			Assert.Equal(shadowCrypto.Encrypt("Adm'n pw1"), shadow.SelectSingleNode("//Password").InnerText);

			Assert.DoesNotMatch(@"XXX|\[host\]|MMDDYYYY", File.ReadAllText(Path.Combine(_target, "serverInstall.html")));

			// Both passwords appear masked in the log and never in clear.
			Assert.Contains("adminpw:********", Log);
			Assert.Contains("sqlpw:********", Log);
			Assert.DoesNotContain("Adm'n pw1", Log);
			Assert.DoesNotContain(SqlServer.SaPassword, Log);
		}

		[Fact]
		public void InteractiveNewInstall_GrantsTheFoldersAndUsesTheChosenCollation()
		{
			// The stub mmsseclib throws FileNotFoundException for any path that does not exist, so
			// this folder is made in advance for the permission step.
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft/Crypto/RSA/MachineKeys"));
			string preselected = null;
			// The first modal dialog is answered Yes. The second must be the collation form: its
			// only ComboBox is read for the preselected value and then set to French_CI_AS.
			using (new Dialogs(Dialogs.Answer(DialogResult.Yes), form =>
			{
				ComboBox collations = form.Controls.OfType<ComboBox>().Single();
				preselected = (string)collations.SelectedItem;
				collations.SelectedItem = "French_CI_AS";
				return DialogResult.OK;
			}))
				Assert.Null(Install(_sql, "ADMINPW=pw"));

			// The preselection is the stub server's own collation.
			Assert.Equal("SQL_Latin1_General_CP1_CI_AS", preselected);
			Assert.Equal("French_CI_AS", _sql.Scalar("SELECT collation FROM sysdatabases WHERE name = 'sgvault'", "master"));
			// Three grants go to an ASPNET account, each with full control inherited by subfolders
			// and files.
			Assert.Equal(3, Regex.Matches(Log, "mmsseclib GrantAccess: .*ASPNET FullControl ContainerInherit, ObjectInherit").Count);
			Assert.Contains("GrantPermissions completed successfully.", Log);
		}

		[Fact]
		public void KeptDatabase_IsUpgradedFromSchema10()
		{
			Assert.Null(Install(_sql, "PARAMS=1", "ADMINPW=old"));
			Execute("UPDATE tblschemaversions SET schemaversion = N'1.0.0.6'");
			Execute("INSERT INTO tblfsobjectshares VALUES (1, 2, 111, 3, N'$/a')");
			Execute("INSERT INTO tblfsobjectshares VALUES (4, 5, 222, 6, N'$/b/c')");

			Assert.Null(Install(_sql, "PARAMS=1", "ADMINPW=new"));

			using (SqlConnection conn = _sql.Connect("sgvault", "sgvaultuser", "new"))
			using (SqlDataReader reader = new SqlCommand("SELECT folderpathhash, folderfullpath FROM tblfsobjectshares", conn).ExecuteReader())
			{
				int rows = 0;
				// Every row must now carry GetStringHashCode of its folderfullpath, and both rows
				// must survive.
				for (; reader.Read(); rows++)
					Assert.Equal(Misc.GetStringHashCode(reader.GetString(1)), reader.GetInt32(0));
				Assert.Equal(2, rows);
			}
			Assert.Equal(VaultUserCrypt.HashPassword("admin", "new"), _sql.Scalar("SELECT password FROM tblusers WHERE userid = 1"));
			Assert.Equal("1.1.0.0", _sql.Scalar("SELECT schemaversion FROM tblschemaversions"));
			Assert.Throws<SqlException>(() => _sql.Connect("sgvault", "sgvaultuser", "old"));

			// A kept database that the upgrade cannot bring up to date ends the install.
			_sql.Scalar("DROP DATABASE sgvault; CREATE DATABASE sgvault", "master");
			Assert.IsType<InstallException>(Install(_sql, "PARAMS=1", "ADMINPW=newer"));
			Assert.Contains("Exception executing SQL command: EXEC spchangepassword", Log);
			Assert.DoesNotContain("Install completed successfully.", Log);
		}

		[Fact]
		public void DropDb_RecreatesTheDatabase()
		{
			Assert.Null(Install(_sql, "PARAMS=1", "ADMINPW=old"));
			Execute("INSERT INTO tblfsobjectshares VALUES (1, 2, 111, 3, N'$/a')");

			Assert.Null(Install(_sql, "PARAMS=1", "DROPDB=1", "ADMINPW=new"));

			// DROPDB=1 recreated the database, so the share inserted after the first install is
			// gone.
			Assert.Equal(0, _sql.Scalar("SELECT count(*) FROM tblfsobjectshares"));
			Assert.Equal(VaultUserCrypt.HashPassword("admin", "new"), _sql.Scalar("SELECT password FROM tblusers WHERE userid = 1"));
			using (_sql.Connect("sgvault", "sgvaultuser", "new")) { }
		}

		[Fact]
		public void CancelOnExistingDatabase_EndsTheInstallAndKeepsIt()
		{
			Assert.Null(Install(_sql, "PARAMS=1", "ADMINPW=old"));
			Execute("INSERT INTO tblfsobjectshares VALUES (1, 2, 111, 3, N'$/a')");

			Dialogs dialogs;
			// Without PARAMS, the existing database brings up one dialog. Cancel ends the install
			// with InstallException and leaves the data and the old password as they were.
			using (dialogs = new Dialogs(Dialogs.Answer(DialogResult.Cancel)))
				Assert.IsType<InstallException>(Install(_sql, "ADMINPW=new"));

			Assert.Single(dialogs.Titles);
			Assert.Equal(1, _sql.Scalar("SELECT count(*) FROM tblfsobjectshares"));
			Assert.Equal(VaultUserCrypt.HashPassword("admin", "old"), _sql.Scalar("SELECT password FROM tblusers WHERE userid = 1"));
		}

		[Fact]
		public void Refusals_EndInInstallException()
		{
			// SQLPW=wrong overrides the default sa password, and the failed login is reported in a
			// dialog answered with OK.
			using (new Dialogs(Dialogs.Answer(DialogResult.OK)))
				Assert.IsType<InstallException>(Install(_sql, "PARAMS=1", "SQLPW=wrong", "ADMINPW=pw"));
			Assert.Contains("Failed to connect to database: Login failed for user 'sa'.", Log);

			// A server that reports version 7.00 is refused as too old.
			using (SqlServer sql7 = new SqlServer("7.00.1063"))
			using (new Dialogs(Dialogs.Answer(DialogResult.OK)))
				Assert.IsType<InstallException>(Install(sql7, "ADMINPW=pw"));
			Assert.Contains("SQL version is not high enough.", Log);

			// No to the first dialog still leads to the collation dialog, and Cancel there ends
			// the install.
			using (new Dialogs(Dialogs.Answer(DialogResult.No), Dialogs.Answer(DialogResult.Cancel)))
				Assert.IsType<InstallException>(Install(_sql, "ADMINPW=pw"));
			Assert.Contains("User cancelled the collation dialog.", Log);

			// None of the three refusals left a sgvault database behind.
			Assert.False(VaultDatabaseExists());
		}
	}
}
