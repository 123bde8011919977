/*
 * Runs as an installer custom action that sets up the SQL Server database, registry values and
 * configuration files for a web service. Install reads the installer parameters, sends console
 * output to a log in the temp folder, and picks the IIS process identity. It then connects to SQL
 * Server and decides, through dialogs or command-line flags, whether to create the database, keep
 * and upgrade it, or abort. Next it writes crypto registry values, runs the embedded SQL scripts,
 * fills in Web.config and the shadow folder config, and writes an install home page. All SQL work
 * shares one connection (_myConn) and, once CreateDatabase has run, one command (_myCommand).
 * Every failure is turned into an InstallException so the installer can roll back.
 */
namespace CustomActions {
	#region using

	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Configuration.Install;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography.Xml;
	using System.Security.Permissions;
	using System.Security.Policy;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;

	using Microsoft.Win32;

	using mmsseclib;
	using VaultLib;
	using VaultService;

	#endregion using

	/// <summary>
	/// RunInstaller(true) lets installer tools find this class and call its Install and Uninstall
	/// overrides.
	/// </summary>
	[ RunInstaller(true)]
	public class Installer1 : System.Configuration.Install.Installer {

		#region constants

		/// <summary>
		/// The same name is used to look up the embedded HTML template and to name the file written
		/// into the target directory.
		/// </summary>
		private const string VAULTHOME = "serverInstall.html";
		private const string MSGBOXTITLE = "SolnoLio Vault Server Installer";

		//	installation options - IIS Process Model
		private const int MACHINEAUTH = 0;
		/// <summary>
		/// These are the values of the IISPROCESS parameter. RequestUser keeps the IIS-derived
		/// identity for 0, uses the machine account DOMAIN\MACHINE$ for 1, and uses CUSTOMNAME for
		/// 2.
		/// </summary>
		private const int SYSTEMAUTH = 1;
		private const int CUSTOMAUTH = 2;

		//	request user return types
		private const int  EXIT_INSTALL = -1;

		// returns for CheckSQLRequirments
		private const int WRONG_VER_DB = 0; 
		/// <summary>
		/// CheckSQLRequirements returns one of these codes, or EXIT_INSTALL (-1). Install throws on
		/// -1 and 0, and CreateDatabase acts only on 1 and 2.
		/// </summary>
		private const int CREATE_DB = 1; 
		private const int KEEP_OLD = 2;

		/// <summary>
		/// Every command built here is given this timeout, so long upgrade scripts are not cut off
		/// at the SqlCommand default of 30 seconds.
		/// </summary>
		private const int SQL_TIMEOUT = 36000;	// in seconds, aka 10 hours

		private const int DBVERSION_UPGRADE_FIX_SHARES = 1007;

		// for registry writes and reads
		private const string _sgKey = "SOFTWARE\\DorlaRen\\Vault Server";

		/// <summary>
		/// This name is used in USE and DROP DATABASE statements and replaces the DDDDDDDD token in
		/// Web.config. VaultDatabaseDetected compares it without regard to case.
		/// </summary>
		private const string _databaseName = "sgvault"; 
		private const string MASTER_DB = "master";
		private const string USE_MASTER_DB = "USE master";
		private const string SA_LOGIN = "sa"; 
		/// <summary>
		/// Install compares the UPGRADE1 parameter with these two codes by exact string equality.
		/// </summary>
		private const string UPGRADECODE_V1 = "{C68C4230-508E-44DD-A187-02BB04BF311A}";
		private const string UPGRADECODE_V1_1 = "{D8690D1B-286B-4FC0-A229-3D7B57F9CF12}";

		/// <summary>
		/// The leading backslash is there because the name is appended straight onto _tempPath,
		/// which has no trailing separator.
		/// </summary>
		private const string _InstallLogFile = @"\vault_install.log";
		private const string _UninstallLogFile = @"\vault_uninstall.log";


		#endregion constants

		#region vault_logging

		/// <summary>
		/// Writes every Context parameter to the current Console.Out, which is the log file once
		/// CreateLogger has run. Any failure is caught, so logging cannot stop the install.
		/// </summary>
		private void LogParameters() 
		{
			try
			{
				Console.WriteLine("Logging parameters that were passed to us:");
				foreach(string strKey in Context.Parameters.Keys)
				{
					string strValue = Context.Parameters[strKey];
					// Values whose key ends in "pw", in any case (ADMINPW, SQLPW, CUSTOMPW), are
					// masked before they are written.
					if( strKey != null && strKey.ToLower().EndsWith("pw") )
					{
						strValue = "********";
					}
					Console.WriteLine("\t{0}:{1}", strKey, strValue);
				}
				Console.WriteLine();
			}
			catch( Exception exLog )
			{
				Console.WriteLine("Unable to log parameters.\r\n\t{0}",exLog.Message);
				Console.Out.Flush();
			}
		}

		#endregion vault_logging

		#region members

		//	args we get from installer
		string _vaultUser = "sgvaultuser";

		/// <summary>
		/// This is the default ASP.NET worker identity for IIS 5. The constructor assigns it, and
		/// it stays in effect unless GetIISProcessUser or RequestUser replaces it.
		/// </summary>
		string _netIdentityUserIIS5 = String.Format("{0}\\ASPNET",Environment.MachineName);
		/// <summary>
		/// GetIISProcessUser chooses this identity when the registry reports IIS major version 6 or
		/// higher.
		/// </summary>
		string _netIdentityUserIIS6 = "NT AUTHORITY\\NETWORK SERVICE";
		/// <summary>
		/// This identity receives folder permissions and the SQL Windows login. With Windows
		/// authentication it also becomes _vaultUser.
		/// </summary>
		string _netIdentityUser = string.Empty;
	
		/// <summary>
		/// This is the plain admin password from ADMINPW. In SQL authentication mode it is also the
		/// password of the vault SQL login, and it is encrypted into Web.config and the shadow
		/// folder config.
		/// </summary>
		string _adminPw = null;
		/// <summary>
		/// Set just before CreateDatabase by hashing _adminPw with the login "admin". spadduser and
		/// spchangepassword store this hash.
		/// </summary>
		string _adminPwHashed = null;

		/// <summary>
		/// Comes from DBINSTANCE. Only command-line mode substitutes "(local)" when it is empty.
		/// </summary>
		string _sqlserver = null;
		/// <summary>
		/// True only when WINDOWSAUTH is exactly "1". It selects the connection string, the
		/// Web.config sections, and whether SQL logins are created or dropped.
		/// </summary>
		bool _bWindowsAuth = true;
		/// <summary>
		/// Set only in interactive create mode, from FormSqlCollation. DoSqlCommandsFromFile
		/// inserts it into vault_ddl.sql.
		/// </summary>
		string _strDbCollation = null;
		/// <summary>
		/// Becomes true only after GrantLogin succeeds. It is saved in the state saver under
		/// "installgrantedlogin".
		/// </summary>
		bool _bInstallGrantedLogin = false;

		/// <summary>
		/// Parsed from IISPROCESS and compared with the three auth constants.
		/// </summary>
		int _nAuthType = MACHINEAUTH;
		string _strIdentityLogin = null;
		string _strIdentityPw = null;

		/// <summary>
		/// SQL authentication login. A missing or blank SQLLOGIN falls back to SA_LOGIN.
		/// </summary>
		string _sqlLogin = null;
		string _sqlLoginPw = null;

		/// <summary>
		/// Set when DROPDB is "1". CheckSQLRequirements reads it only in command-line mode, where
		/// it chooses between dropping and keeping an existing database.
		/// </summary>
		bool _DropDBParamValue = false;
		/// <summary>
		/// Set when PARAMS is "1". It skips every dialog in GetConnectedAndSqlOptions and
		/// CheckSQLRequirements.
		/// </summary>
		bool _CommandLineParamsSpecified = false;

		// encrypted connection strings
		string _cryptoVector = null;
		/// <summary>
		/// Generated together with _cryptoVector in CreateCryptoRegistryValues and written under
		/// _sgKey in HKLM.
		/// </summary>
		string _cryptoKey = null;

		/// <summary>
		/// Comes from targetdir. The shadow folder path is derived by cutting this path at
		/// "vaultservice".
		/// </summary>
		string _targetDir=null;

		// upgrade handling
		bool _upgradeFrom_V1 = false;
		bool _upgradeFrom_V1_1 = false;

		/// <summary>
		/// CreateLogger saves the original Console.Out here so Install can restore it after closing
		/// the log writer.
		/// </summary>
		TextWriter _stdOut = null;
		/// <summary>
		/// Connect opens this single connection. Each exit path in Install closes it only when
		/// DatabaseConnected is true.
		/// </summary>
		SqlConnection _myConn = null;
		/// <summary>
		/// CreateDatabase creates this command with the shared connection and the long timeout.
		/// ExecuteSqlCommand then reuses it for every script statement.
		/// </summary>
		SqlCommand _myCommand = null;

		/// <summary>
		/// The constructor resolves this temp folder, and Install appends the log file name to it.
		/// </summary>
		string _tempPath = null;

		private System.ComponentModel.Container components = null;
		#endregion members

		// initialization / lifetime

		#region constructors

		public Installer1()
		{
			InitializeComponent();

			// The temp folder is tried first, then TMP, then the system drive root.
			_tempPath = Environment.ExpandEnvironmentVariables("%TEMP%");

			if(_tempPath == null || _tempPath.Length == 0)
			{
				_tempPath = Environment.ExpandEnvironmentVariables("%TMP%");
				if(_tempPath == null || _tempPath.Length == 0)
				{
					_tempPath = Environment.ExpandEnvironmentVariables("%SystemDrive%");
				}
			}

			// default should always be the IIS 5 user, 
			// so if the user higher than 5, there's trouble!
			_netIdentityUser = _netIdentityUserIIS5;
		}

		#endregion constructors

		#region database helpers

		/// <summary>
		/// Exit paths check this before calling Close, so Close is never called on a null or
		/// unopened connection.
		/// </summary>
		private bool DatabaseConnected
		{
			get 
			{ 
				return ( _myConn != null && _myConn.State == System.Data.ConnectionState.Open ); 
			}
		}

		/// <summary>
		/// Builds a command on the shared connection with the 10-hour timeout. UpgradeExistingDB
		/// uses it for the schema version query and the share rewrites.
		/// </summary>
		private SqlCommand GetSqlCommand( string strSql )
		{
			SqlCommand myCommand = new SqlCommand( strSql, _myConn );
			myCommand.CommandTimeout = SQL_TIMEOUT;
			return myCommand;
		}

		/// <summary>
		/// Runs sp_databases and compares the first column of each row with _databaseName in upper
		/// case, stopping at the first match. Any error is swallowed, and the result is then "not
		/// found".
		/// </summary>
		private bool VaultDatabaseDetected()
		{
			bool bGotIt = false;
			SqlDataReader sqlDR = null;
			try
			{
				string dbName = null;

				string strSearchFor = _databaseName.ToUpper();

				SqlCommand myCommand = new SqlCommand("EXEC sp_databases",_myConn);
				sqlDR = myCommand.ExecuteReader();
				while(sqlDR.Read())
				{
					dbName = sqlDR.GetString(0);

					if(dbName.ToUpper() == strSearchFor)
					{
						bGotIt = true;
						break;
					}
				}
			}
			catch
			{
				Console.Out.Flush();
			}
			finally
			{
				// The reader is closed in finally because the shared connection can serve only one
				// open reader, and the next statement on it would otherwise fail.
				if(sqlDR != null)
				{
					sqlDR.Close();
				}
			}

			return bGotIt;
		}

		/// <summary>
		/// Opens the connection and decides the database option through nSqlReq. In interactive
		/// mode it also settles the identity, offers folder permissions, asks for a collation on
		/// create, and ensures a SQL Windows login. Command-line mode runs only
		/// CheckSQLRequirements, so none of those steps or dialogs happen.
		/// </summary>
		private void GetConnectedAndSqlOptions(out int nSqlReq)
		{
			Console.WriteLine("Entered GetConnectedAndSqlOptions()");

			// The preset means that any early return reports EXIT_INSTALL unless a check sets
			// something else.
			nSqlReq = EXIT_INSTALL;

			if ( !Connect() )
			{
				// can't connect, return with error
				throw new InstallException( "SQL Connection failed; unable to continue installation." );
			}
			
			// console messages for this method start here

			if ( ! _CommandLineParamsSpecified ) 
			{
				// get version compatibility
				// 0 - need to update, 1 - CreateDB
				nSqlReq = CheckSQLRequirements();
				// Returns before any dialog. Install then closes the connection and throws the
				// matching InstallException.
				if ( EXIT_INSTALL == nSqlReq || WRONG_VER_DB == nSqlReq)
				{
					return;
				}

				// create the login
				RequestUser();
				
				// give them permissions needed to complete this
				GrantPermissions();

				if( nSqlReq == CREATE_DB )
				{
					// The dialog is given the open connection. When the user cancels, the
					// connection is closed here and an exception ends the install.
					FormSqlCollation dlg = new FormSqlCollation(_myConn);

					DialogResult result = dlg.ShowDialog();
					if( result == DialogResult.OK )
					{
						_strDbCollation = dlg.Collation;
						Console.WriteLine("\tUsing collation: {0}", _strDbCollation);
					}
					else
					{
						Console.WriteLine("\tUser cancelled the collation dialog. Exiting custom action.");
						if ( DatabaseConnected )
						{
							_myConn.Close();
						}
						throw new InstallException( "Exiting Vault Server Installation at your request." );
					}
					// Only the OK path reaches this Dispose; the cancel path has already thrown.
					dlg.Dispose();
				}

				// With Windows authentication the vault user becomes the IIS process identity, so
				// the later sp_grantdbaccess and Web.config AAAAAAAA substitution refer to that
				// Windows account.
				if ( _bWindowsAuth )
				{
					// always need to set the vault user to the windows machine
					// they will need to be granted logins
					this._vaultUser = _netIdentityUser;	
					// GrantLogin throws InstallException when it cannot ensure the login, so this
					// assignment only ever stores true.
					_bInstallGrantedLogin = GrantLogin();
					
				}//endif we are windows auth

			}
			else	// command line parameters must be specified
			{
				// Command-line mode takes the database decision from DROPDB with no dialogs, and
				// no login or permission work is done.
				nSqlReq = CheckSQLRequirements();
			}	// endif PARAMS specfied 

			Console.WriteLine("GetConnectedAndSqlOptions completed successfully.");

		}

		#endregion database helpers

		#region installer helpers

		// not really the installer, but a logging issue
		private void CreateLogger( string logfile )
		{
			try
			{
				// FileMode.Create replaces the previous log. The writer has no AutoFlush, which is
				// why the code calls Flush before risky steps and closes it before restoring stdout.
				FileStream fs = new FileStream(logfile,FileMode.Create);
				// The original writer is saved before the redirect so Install can restore it. The
				// log file is truncated on each run because of FileMode.Create.
				_stdOut = Console.Out;
				StreamWriter sw = new StreamWriter(fs);
				Console.SetOut( sw );
				// The format "d MMM yyy - HH.mm.ss" gives, for example, "5 Mar 2004 - 14.07.09".
				string strLogDT = DateTime.Now.ToString("d MMM yyy - HH.mm.ss");
				Console.WriteLine("Vault log started at {0}", strLogDT );

				Assembly a = Assembly.GetExecutingAssembly();
				string strLocation = a.Location;
				Console.WriteLine();
				Console.WriteLine("Custom action assembly location: {0}", strLocation );

				// The version line is built from major, minor and build of the file version of
				// this custom action assembly, for example "3.1.2".
				FileVersionInfo ver = FileVersionInfo.GetVersionInfo(strLocation);
				string strVersion = string.Format("{0}.{1}.{2}", 
					ver.FileMajorPart.ToString(),
					ver.FileMinorPart.ToString(),
					ver.FileBuildPart.ToString() );

				Console.WriteLine("Custom Action version: {0}", strVersion );
				Console.WriteLine();
				Console.WriteLine("FileVersionInfo: {0}",  ver.ToString() );
			}
			catch( Exception exLog )
			{
				// If the FileStream cannot be opened, Console.Out has not been redirected yet, so
				// this message goes to the original output.
				Console.WriteLine(exLog.Message);
				Console.Out.Flush();
			}
		}

		#endregion installer helpers

		#region installer

		public override void Install(System.Collections.IDictionary stateSaver)
		{
			// base.Install runs first, and the log is started before anything else can fail.
			base.Install( stateSaver );

			string strLogPath = _tempPath + _InstallLogFile;
			CreateLogger( strLogPath );
			Console.WriteLine("Starting Custom Action Install()");

			LogParameters();

			_targetDir = Context.Parameters["targetdir"];

			// Both upgrade flags come from the single UPGRADE1 parameter, so at most one can be
			// true.
			_upgradeFrom_V1 = Context.Parameters["UPGRADE1"] != null 
				&& Context.Parameters["UPGRADE1"] == UPGRADECODE_V1;
			_upgradeFrom_V1_1 = Context.Parameters["UPGRADE1"] != null 
				&& Context.Parameters["UPGRADE1"] == UPGRADECODE_V1_1;
			
			// skipcustomaction returns after a message box. No database or file work is done, and
			// nothing is added to the state saver.
			if ( Context.IsParameterTrue("skipcustomaction"))
			{
				MessageBox.Show("Skipping custom action per request.", "DorlaRen Vault Server Installation");
				Console.Out.Flush();
				return;
			}

			// Only the exact string "1" enables command-line mode; a missing parameter leaves it
			// off.
			_CommandLineParamsSpecified = Context.Parameters["PARAMS"] == "1";

			_bWindowsAuth = Context.Parameters["WINDOWSAUTH"] != null 
				&& Context.Parameters["WINDOWSAUTH"] == "1";

			if ( ! _bWindowsAuth ) 
			{
				// A SQLLOGIN of only spaces trims to empty and falls back to the sa login.
				_sqlLogin = Context.Parameters["SQLLOGIN"];
				if( _sqlLogin != null )
				{
					_sqlLogin = _sqlLogin.Trim();
				}
				if( _sqlLogin == null || _sqlLogin.Length == 0 )
				{
					_sqlLogin = SA_LOGIN;
				}
				_sqlLoginPw = Context.Parameters["SQLPW"];
			} 
			else 
			{
				// Both values are cleared so Connect builds an integrated-security connection
				// string.
				_sqlLogin = _sqlLoginPw = null;
			}

			//	the admin user, and other system info
			_adminPw = Context.Parameters["ADMINPW"];
			_sqlserver = Context.Parameters["DBINSTANCE"];

			//	launch IIS Process Model user
			string strAuthType = Context.Parameters["IISPROCESS"];
			// A non-numeric IISPROCESS value makes Int32.Parse throw here, before any connection
			// is made. A missing or empty value keeps MACHINEAUTH.
			if ( strAuthType != null && strAuthType.Length > 0 )
				_nAuthType = Int32.Parse( strAuthType );

			//	our own user stuff
			//	see if we need these.  we pass the custom user in if selected
			_strIdentityLogin = Context.Parameters["CUSTOMNAME"];
			_strIdentityPw = Context.Parameters["CUSTOMPW"];

			// Compared exactly with "1"; any other value, including a missing one, means keep.
			_DropDBParamValue = ( Context.Parameters["DROPDB"] == "1" );

			if ( _CommandLineParamsSpecified ) 
			{
				// The empty-server default applies only to command-line runs. Interactive runs
				// pass DBINSTANCE through unchanged.
				if (_sqlserver == null || _sqlserver == "") 
				{
					_sqlserver = "(local)";
				}

				Console.WriteLine( "\tCommand line parameters specified:" );
				Console.WriteLine( "\tDrop Database: {0}",_DropDBParamValue );
				Console.WriteLine( "\tDatabase Instance: {0}",_sqlserver );
			}

			// this will default to one fo the two IIS5 processes
			// if we're on IIS 6, it'll be changed to the NT AUTHORITY\NETWORK SERVICE user
			_netIdentityUser = GetIISProcessUser();

			// request and do stuff with the database
			int nSqlReq = EXIT_INSTALL;
			// nSqlReq comes back as EXIT_INSTALL, WRONG_VER_DB, CREATE_DB or KEEP_OLD. The first
			// two end the install just below.
			GetConnectedAndSqlOptions( out nSqlReq );
			if ( nSqlReq == EXIT_INSTALL ) 
			{
				if ( DatabaseConnected ) 
				{
					_myConn.Close();
				}
				throw new InstallException( "Exiting Vault Server Installation at your request." );
			}
				
			// WRONG_VER_DB is 0, so this check has to be its own branch.
			if ( nSqlReq == WRONG_VER_DB ) 
			{
				if ( DatabaseConnected ) 
				{
					_myConn.Close();
				}
				throw new InstallException( "Exiting Vault Server due to the wrong SQL Version is installed." );
			}

			Console.WriteLine("\tCheck requirements option: {0}",nSqlReq.ToString());

			//
			// save info for uninstall (actually rollback, too)
			//     otherwise, the uninstall will prompt to open SQL 
			//     and since we've rebooted, the user login will not be here
			// Note: we don't want to get the Vault User and put it in this
			//     section.  it can overwrite a windows machine user
			//     and cause us to mistakenly revoke the windows user grant login
			//
			stateSaver.Add( "Server", _sqlserver );
			// These keys, together with "Server", are what a later uninstall or rollback can read
			// back from the saved state.
			stateSaver.Add( "targetdir", _targetDir );			
			stateSaver.Add( "windowsauthmode", _bWindowsAuth );
			stateSaver.Add( "installgrantedlogin", _bInstallGrantedLogin );
			stateSaver.Add( "vaultuser", _vaultUser);	
			stateSaver.Add( "logPath", strLogPath ); // for if we rollback
			Console.WriteLine( "\tSaved properties for uninstall in the statesaver." );


			// install the database - setup crypto first because the connection string might need
			//	it if this is a SQL server install.
			try
			{
				// create the registry values for installation
				CreateCryptoRegistryValues();
				// Crypto registry values are written first. The admin password is then hashed with
				// the login "admin" so CreateDatabase can store the hash.
				Console.WriteLine("\tHashing the admin pw");
				_adminPwHashed = VaultUserCrypt.HashPassword("admin", _adminPw);			

				// install the database
				// must be after crypto setup because of web.config
                CreateDatabase( nSqlReq );		

				// replace the web.config place holders with actual stuff
				ModifyWebDotConfig();

				// change Shadow Folder Config file with appropriate login and pw
				ModifyShadowFolderConfig();

				// write the installation home page
				CreateHomePage( _targetDir );
			} // try
			catch( Exception exx )
			{
				Console.WriteLine(exx.Message);
				Console.WriteLine("Installer Custom Action failed!");
				Console.Out.Flush();
				// Every failure in these steps, including the InstallExceptions thrown inside
				// them, is rethrown here as a new InstallException that carries only the message.
				throw new InstallException(exx.Message);	// must be a InstallException or the uninstall won't execute :(
			}// catch
			finally
			{
				// The connection is closed on both success and failure. The log writer is left
				// open on failure.
				if ( DatabaseConnected )
				{
					_myConn.Close();
				}
			}
			
			// no problems in install! yay!
			Console.WriteLine("Install completed successfully.");

			// revert the stdout for subsequent calls to the installer
			//	happens in the uninstall if the install fails.
			if( _stdOut != null )
			{
				// Closing the log writer flushes the file before stdout is pointed back at the
				// saved writer.
				Console.Out.Close();
				Console.SetOut( _stdOut );
			}

			// Commit is called directly with the same state dictionary once every step has
			// succeeded.
			Commit( stateSaver );
		} // install

		// database connection
		private bool Connect() 
		{
			// The Windows auth string names no database, so the login's default database is used.
			// The SQL auth string connects to master.
			Console.WriteLine("Entered Connect()");

			try 
			{
				string strConn = null;		
				if( _bWindowsAuth )
				{
					strConn = string.Format( "Application Name='DorlaRen Vault Server Installation'; Server={0}; Integrated Security='true'",
						_sqlserver );
				}
				else
				{
					strConn = string.Format("Application Name='DorlaRen Vault Server Installation'; Server={0}; Database={1}; UID={2}; PWD={3}",
						_sqlserver, MASTER_DB, _sqlLogin, _sqlLoginPw );
				}
				// On failure this shows a message box and returns false, and
				// GetConnectedAndSqlOptions turns that into an InstallException.
				_myConn = new SqlConnection( strConn );
				_myConn.Open();
				Console.WriteLine("Connect completed successfully.");
				return true;
			}
			catch( Exception sqlex ) 
			{
				Console.Out.Flush();
				Console.WriteLine("Failed to connect to database: {0}",sqlex.Message);
				System.Windows.Forms.MessageBox.Show( 
					"SQL Connection Failed. Unable to connect to SQL.\r\n" + sqlex.Message , 
					MSGBOXTITLE );
				return false;
			}
		}// connect

		#endregion installer

		#region install steps

		/// <summary>
		/// Generates a new initialization vector and key with VaultCrypto and stores both as
		/// strings under _sgKey in HKLM. Errors are logged and swallowed, so the install goes on
		/// and the fields may stay null.
		/// </summary>
		private void CreateCryptoRegistryValues() 
		{
			Console.WriteLine("Entered CreateCryptoRegistryValues.");
			RegistryKey reg = null;
			try 
			{
				_cryptoVector = VaultLib.VaultCrypto.GenerateInitialVector();
				_cryptoKey = VaultLib.VaultCrypto.GenerateKey();

				// CreateSubKey opens the key if it exists, so reinstalling overwrites the previous
				// crypto values.
				reg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_sgKey);

				reg.SetValue( "CryptoInitVector", _cryptoVector );
				reg.SetValue( "CryptoKey", _cryptoKey );

			}
			catch( Exception exReg ) 
			{
				Console.WriteLine("Error creating crypto registry keys: {0}",exReg.Message);
				Console.Out.Flush();
			}
			finally
			{
				if(reg != null) reg.Close();
			}
			Console.WriteLine("CreateCryptoRegistryValues completed successfully.");
		}// CreateCryptoREgistryValues

		/// <summary>
		/// Loads the XML file, sets the inner text of the first element with the given tag name,
		/// and saves the file in place. If no element matches, nodes.Item(0) is null and the next
		/// line throws, which the caller catches.
		/// </summary>
		private bool SetConfigSetting(string strSection, string strValue,  string strlocalPath, string fileName)
		{	
			string fullConfigPathandName = Path.Combine( strlocalPath, fileName );
			 
			XmlTextReader configReader = new XmlTextReader(fullConfigPathandName);
			// With a null resolver the reader does not fetch external DTDs or entities while
			// loading.
			configReader.XmlResolver = null;
			XmlDocument xmlDoc = new XmlDocument();

			xmlDoc.Load(configReader);
			configReader.Close();

			XmlNodeList nodes = xmlDoc.GetElementsByTagName(strSection);

			XmlNode node = nodes.Item(0); 
			node.InnerText = strValue;

			xmlDoc.Save(fullConfigPathandName);

			return true;		
		}

		/// <summary>
		/// Writes the encrypted admin login and password into VaultShadowFolder.config in the
		/// shadow folder. Every error is logged only, so a missing file or folder does not stop the
		/// install.
		/// </summary>
		private void ModifyShadowFolderConfig() {
			try {
				string shadowFolderPath = string.Empty;
				// The shadow folder path is the target path cut at the first "vaultservice" in any
				// case. For example, C:\Inetpub\wwwroot\VaultService gives
				// C:\Inetpub\wwwroot\VaultShadowFolder. Without that text, IndexOf returns -1 and
				// Substring throws.
				int delim = _targetDir.ToLower().IndexOf("vaultservice");
				shadowFolderPath = _targetDir.Substring(0,delim) + "VaultShadowFolder";
				string fileName = @"VaultShadowFolder.config";
				
				// Both values are encrypted with a VaultCrypto built from the two literal strings
				// shown, not from the registry key and vector generated earlier.
				VaultCrypto shadowCryptor = new VaultCrypto("SHADOW_FOLDER_IV_PLACEHOLDER" ,"SHADOW_FOLDER_KEY_PLACEHOLDER");
				
				string shadowLogin = shadowCryptor.Encrypt("admin");
				string shadowPw = shadowCryptor.Encrypt(_adminPw);

				SetConfigSetting("Login", shadowLogin ,shadowFolderPath, fileName);
				SetConfigSetting("Password", shadowPw ,shadowFolderPath, fileName);
			} 
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
			}			
		}

		/// <summary>
		/// Fills the embedded Web.config template by plain token replacement and writes it over any
		/// existing Web.config in the target directory. Only the write step is wrapped, so a
		/// missing template fails through GetFile.
		/// </summary>
		private void ModifyWebDotConfig()
		{
			Console.WriteLine("Entered ModifyWebDotConfig().");

			// *** 3.1 no longer has the username/password hash in the database config, but
			// still stores the password in the web.config in an encrypted fashion.
			Console.WriteLine("\tEncrypting the admin pw");
			string strAdm = VaultServiceSystem.EncryptVaultString(_adminPw);

			string text = GetFile("Web.config");

			StringBuilder sb = new StringBuilder( text );
			// XXXXXXXX becomes the target directory, SSSSSSSS the SQL server and DDDDDDDD the
			// database name. These are replaced in both auth modes.
			sb.Replace("XXXXXXXX",_targetDir);
			sb.Replace("SSSSSSSS",_sqlserver);
			sb.Replace("DDDDDDDD",_databaseName);

			if ( _bWindowsAuth ) 
			{
				// Removing both marker strings turns the commented-out block for the chosen mode
				// into live XML. Blocks whose markers stay in place remain comments.
				sb.Replace("!-- INTEGRATEDWINDOWSMODE-","");
				sb.Replace("INTEGRATEDWINDOWSMODE- -->","");

				if ( _nAuthType == CUSTOMAUTH )
				{
					sb.Replace("!-- IMPERSONATEPROCESS-","");
					sb.Replace("IMPERSONATEPROCESS- -->","");
					// With a custom identity, AAAAAAAA becomes _vaultUser (set to CUSTOMNAME in
					// Windows auth) and BBBBBBBB becomes CUSTOMPW.
					sb.Replace("AAAAAAAA",_vaultUser);
					sb.Replace("BBBBBBBB",_strIdentityPw);
				} 
			} 
			else 
			{
				sb.Replace("!-- SQLSERVERMODE-","");
				sb.Replace("SQLSERVERMODE- -->","");
				// In SQL mode PPPPPPPP becomes the admin password encrypted by VaultServiceSystem,
				// and UUUUUUUU becomes the vault login name.
				sb.Replace("PPPPPPPP",strAdm);
				sb.Replace("UUUUUUUU",_vaultUser);
			}

			try 
			{
				Console.WriteLine("\tPreparing to write Web.config...");
				FileStream fs = File.Create( _targetDir + @"\Web.config" );
				// The text is written as ASCII, so any non-ASCII character in the substituted
				// values is stored as '?'.
				ASCIIEncoding encoding = new ASCIIEncoding();
				byte[] buffer = encoding.GetBytes(sb.ToString());
				fs.Write( buffer, 0, buffer.Length );
				fs.Close();
				Console.WriteLine("\tWeb.config writing is complete.");
			}
			catch( Exception e ) 
			{
				Console.WriteLine("Error trying to write Web.config.");
				Console.Out.Flush();
				throw new InstallException("Error trying to write Web.config. "+e.Message);
			}

			Console.WriteLine("ModifyWebDotConfig completed successfully.");
		}//	ModifyWebDotConfig

		// save the html page that tells about the install
		private void CreateHomePage( string targetDir ) 
		{
			// Fills the embedded home page template: [host] becomes the local DNS host name, XXX
			// the file version of this assembly, and MMDDYYYY the current date as "dd MMMM yyyy".
			// The page is written as ASCII into _targetDir.
			Console.WriteLine("Entered CreateHomePage()");
			string text = GetFile(VAULTHOME);

			StringBuilder sb = new StringBuilder( text );
			sb.Replace( "[host]", Dns.GetHostByName( "LocalHost" ).HostName );
			sb.Replace( "XXX", GetAssemblyVersion() );
			sb.Replace( "MMDDYYYY", DateTime.Now.ToString("dd MMMM yyyy") );

			try 
			{
				Console.WriteLine("\tPreparing to write serverInstall.html...");
				FileStream fs = File.Create( Path.Combine(_targetDir, VAULTHOME ) );
				ASCIIEncoding encoding = new ASCIIEncoding();
				byte[] buffer = encoding.GetBytes(sb.ToString());
				fs.Write( buffer, 0, buffer.Length );
				fs.Close();
				Console.WriteLine("\tserverInstall.html writing is complete.");
			}
			catch( Exception e ) 
			{
				Console.WriteLine("Error trying to write serverInstall.html.");
				Console.Out.Flush();
				throw new InstallException("Error trying to write serverInstall.html. "+e.Message);
			}
			
			Console.WriteLine("CreateHomePage completed successfully.");
		}//	CreateHomePage

		// give needed permissonts on the directories used by vault
		private void GrantPermissions() 
		{											
			// Asks whether _netIdentityUser should get full control, inherited by subfolders and
			// files, on the target directory, the machine key store under common application data,
			// and the shadow folder. Answering No skips every change. Any error is logged and
			// swallowed.
			Console.WriteLine("Entered GrantPermissions()");
			string msg;
			DialogResult ret;

			// code to get capi dir
			String capiConfigDir = System.IO.Path.Combine( 
				System.Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), 
				@"Microsoft\Crypto\RSA\MachineKeys");	
			
			// shadowfolder dir
			string strShadowDir = Context.Parameters["targetdir2"];
			
			Console.WriteLine("Shadowdir as retrieved from context params : " + strShadowDir);
			
			// With no targetdir2, the shadow folder is derived from the target path in the same
			// way as in ModifyShadowFolderConfig.
			if ( (strShadowDir == string.Empty) ||  ( strShadowDir == null) )
			{
				int delim = _targetDir.ToLower().IndexOf("vaultservice");
				strShadowDir = _targetDir.Substring(0,delim) + "VaultShadowFolder";
			}	
			
	   		msg = String.Format(
				"{0}{1}{2}\r\n{3}, \r\n{4}, and \r\n{5}.\r\n\r\n{6}\r\n\r\n{7}",
				"In order for Vault to run properly, ",
				_netIdentityUser,
				" must have read/write permissions to the following folders:",
				_targetDir,							// virtual dir
				capiConfigDir,	//	key pairs
				strShadowDir,									// shadowfolder
				"We can make these changes right now or you can make the "+
				"changes manually after we finish installing Vault.",
				"Would you like us to make these changes now?"	// question
				);

			ret = System.Windows.Forms.MessageBox.Show(
				msg,
				MSGBOXTITLE,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1);

			if(ret == DialogResult.Yes)
			{
				try 
				{
					// All three folders share one try block, so a failure on one folder skips the
					// folders after it.
					WindowsUser win = new WindowsUser( _netIdentityUser );

					Console.WriteLine("\tUsing {0} as the user.",win.FullName);

					SecuredObject o = new SecuredObject(_targetDir, SecuredObjectType.File);
					// Each folder gets SetAccess and then GrantAccess with the same rights and
					// inheritance flags.
					o.Permissions.SetAccess( 
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);
					o.Permissions.GrantAccess(
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);

					o = new SecuredObject(capiConfigDir, SecuredObjectType.File);
					o.Permissions.SetAccess( 
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);
					o.Permissions.GrantAccess(
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);

					o = new SecuredObject(strShadowDir, SecuredObjectType.File);
					o.Permissions.SetAccess( 
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);
					o.Permissions.GrantAccess(
						win,
						AccessRights.FullControl,
						AceInheritanceFlags.ContainerInherit | AceInheritanceFlags.ObjectInherit
						);

					Console.WriteLine("GrantPermissions completed successfully.");
				}
				catch( Exception ace ) 
				{
					Console.WriteLine(
						"Error granting permissions. "+ace.Message);
					Console.Out.Flush();
				}
			}
		} // GrantPermissions

		// retrieve the version from vaultservice.dll
		private string GetAssemblyVersion() 
		{
			// Returns the FileVersion string of the executing custom action assembly, which is
			// placed into the home page.
			Console.WriteLine("Entered GetAssemblyVersion()");
			Assembly a = Assembly.GetExecutingAssembly();
			string loc = a.Location;
			FileVersionInfo ver = FileVersionInfo.GetVersionInfo( loc );
			string retval = ver.FileVersion;
			Console.WriteLine("GetAssemblyVersion completed successfully.");
			return retval;
		}	// GetAssemblyVersion

		// get the resource named 'Name' out of the assembler
		// these are embedded resources in the assembly
		private string GetFile(string Name) 
		{
			// Reads an embedded resource whose manifest name is the assembly's simple name, a dot,
			// and the file name; for an assembly named Foo, Web.config is read from
			// Foo.Web.config. When the resource is missing, the null stream makes the StreamReader
			// constructor throw, and that becomes an InstallException.
			Console.WriteLine("Entered GetFile()");
			Console.WriteLine("\tGet "+Name+" from our resources.");
			try 
			{
				Assembly source = Assembly.GetExecutingAssembly();
				string resourceName = source.GetName().Name + "." + Name;	
				Console.WriteLine("\tReading in resource: "+resourceName);
				Stream stream = source.GetManifestResourceStream(resourceName);
				StreamReader reader = new StreamReader( stream );
				Console.WriteLine("\tRead file.");
				string retVal = reader.ReadToEnd();
				Console.WriteLine("\tIt is "+retVal.Length+" characters long.");
				Console.WriteLine("GetFile completed successfully.");
				return retVal;
			}
			catch( Exception e ) 
			{ 
				Console.WriteLine("GetFile Error: {0}", e.Message);
				Console.Out.Flush();
				throw new InstallException(e.Message);
			}
		}// GetFile

		/// <summary>
		/// Upgrades an existing database on the shared command. It recreates the vault user's
		/// access, resets the admin password, runs the upgrade and stored procedure scripts, and
		/// rewrites share path hashes for old schemas. CreateDatabase must have created _myCommand
		/// first.
		/// </summary>
		private void UpgradeExistingDB()
		{
			Console.WriteLine("Entered UpgradeExistingDB()");

			//
			// update users
			//
			Console.WriteLine("\tUpdate the sgvaultuser and admin passwords.");
			// * vaultuser update
			string sqlCmd = string.Format("USE {0}",_databaseName);
			ExecuteSqlCommand(sqlCmd);

			sqlCmd = "SELECT schemaversion FROM tblschemaversions";
			SqlCommand myCommand = GetSqlCommand( sqlCmd );
			string strSchemaVersion = null;
			int nSchemaVersion = 0;
			try
			{
				strSchemaVersion = (string) myCommand.ExecuteScalar();
				nSchemaVersion = Convert.ToInt32( strSchemaVersion.Replace(".","") );
			}
			catch( Exception exSchemaVer )
			{
				Console.WriteLine("UpgradeExistingDB (version retrieval) failed: \r\n\t{0}:{1}",
					exSchemaVer.Message, exSchemaVer.GetType().ToString() );
				Console.Out.Flush();
			}

			try
			{
				// Removing the database user and its db_owner membership may fail when the user is
				// absent. The error is logged and the upgrade goes on.
				sqlCmd = string.Format("EXEC sp_revokedbaccess N'{0}'; EXEC sp_droprolemember N'db_owner', N'{0}';",
					GetSqlString(_vaultUser));
				ExecuteSqlCommand(sqlCmd);
			}
			catch(Exception revEx)
			{
				Console.WriteLine("UpgradeExistingDB (revoke) failed for {0}: \r\n\t{1}:{2}",
					_vaultUser, revEx.Message, revEx.GetType().ToString() );
				Console.Out.Flush();
			}

			try
			{
				if ( ! _bWindowsAuth )
				{
					// Only in SQL auth mode is the login itself dropped. A Windows login belonging
					// to the IIS identity is kept.
					sqlCmd = string.Format("EXEC sp_droplogin N'{0}'",GetSqlString(_vaultUser));
					ExecuteSqlCommand(sqlCmd);
				}
			}
			catch(Exception dropEx)
			{
				Console.WriteLine("UpgradeExistingDB (drop): \r\n\t{0}:{1}",
					dropEx.Message, dropEx.GetType().ToString() );
				Console.Out.Flush();
			}

			sqlCmd = "";
			if ( ! _bWindowsAuth )
			{
				// In SQL auth mode the login is recreated with the admin password and the database
				// as its default. In both modes the user then gets database access and db_owner.
				sqlCmd = string.Format("EXEC sp_addlogin N'{0}', N'{1}', N'{2}'; ",
					GetSqlString(_vaultUser), GetSqlString(_adminPw), _databaseName);
			}
			sqlCmd += string.Format("EXEC sp_grantdbaccess N'{0}'; EXEC sp_addrolemember N'db_owner', N'{0}';",
				GetSqlString(_vaultUser));
			// This batch is outside any try, so a failure here ends the upgrade and the install.
			ExecuteSqlCommand(sqlCmd);

			// * admin update
			sqlCmd = string.Format("EXEC spchangepassword @userid=1, @password=N'{0}'",
				GetSqlString(_adminPwHashed));
			ExecuteSqlCommand(sqlCmd);

			// 
			// update the db
			//
			FormProgress dlg = new FormProgress("Updating the DorlaRen Vault database...");
			dlg.Show();
			DoSqlCommandsFromFile("vault_upgrade.sql", "Upgrading DorlaRen Vault database...", dlg);
			DoSqlCommandsFromFile("vault_sp.sql", "Creating DorlaRen Vault stored procedures...", dlg);

			// sperate step for slow db update here
			if( nSchemaVersion < DBVERSION_UPGRADE_FIX_SHARES )
			{
				// This note is shown before the slow schema script and the per-row hash rewrite
				// below.
				dlg.UpgradeNote = "This may take a long time. Do NOT stop this process!";
				dlg.Update();
				
				DoSqlCommandsFromFile("vault_upgrade_1_0_TO_1_1.sql","Upgrading DorlaRen Vault database from 1.0 to 1.1 schema",dlg);

				sqlCmd = string.Format("USE {0}",_databaseName);
				ExecuteSqlCommand(sqlCmd);
				// Each share row's folder path hash is recomputed from its full path with
				// GetStringHashCode.
				sqlCmd = "SELECT objid, folderobjid, folderpathhash, folderobjverid, folderfullpath FROM tblfsobjectshares";
				myCommand = GetSqlCommand( sqlCmd );

				SqlDataReader myReader = null;
				try
				{
					myReader = myCommand.ExecuteReader();
				}
				catch( Exception exRead )
				{
					Console.WriteLine("UpgradeExistingDB (share updates) failed: \r\n\t{0}:{1}",
						exRead.Message, exRead.GetType().ToString() );
					Console.Out.Flush();
				}
				
				if ( myReader != null ) 
				{
					// The update matches on every key column including the old hash, so a row that
					// changed in the meantime is left as it is.
					const string UPDATE_CMD = "UPDATE tblfsobjectshares SET folderpathhash={0} WHERE objid={1} AND folderobjid={2} AND folderpathhash={3} AND folderobjverid={4}";
					StringCollection strColl = new StringCollection();

					long nObjId, nFsObjId, nObjVerId;
					int nFullPath;
					string strFullPath;
				
					// All statements are built first and run only after the reader is closed,
					// because the shared connection cannot run a command while a reader is open.
					while(myReader.Read())
					{
						nObjId = myReader.GetInt64(0);
						nFsObjId = myReader.GetInt64(1);
						nFullPath = myReader.GetInt32(2);
						nObjVerId = myReader.GetInt64(3);
						strFullPath = myReader.GetString(4);

						sqlCmd = String.Format(UPDATE_CMD,
							VaultLib.Misc.GetStringHashCode(strFullPath),
							nObjId, nFsObjId, nFullPath, nObjVerId);
						strColl.Add(sqlCmd);
					}
					myReader.Close();

					foreach( string strCmd in strColl )
					{
						try
						{
							myCommand.CommandText = strCmd;
							// Each row update has its own try, so one failing row is logged and
							// the rest still run.
							myCommand.ExecuteNonQuery();
						}
						catch( Exception exShares )
						{
							Console.WriteLine("UpgradeExistingDB (share updates) failed: \r\n\t{0}:{1}",
								exShares.Message, exShares.GetType().ToString() );
							Console.Out.Flush();
						}
					}
				}
			}

			dlg.Close();
			dlg.Dispose();

			Console.WriteLine("UpgradeExistingDB completed successfully.");
		}

		// maintain the database - the focus is SQL for now
		private void CreateDatabase(int nDBOption)
		{
			// Sets up the shared _myCommand and then either upgrades (KEEP_OLD) or rebuilds
			// (CREATE_DB). Any other option value does nothing here.
			const string INIT_MSG = "Entered CreateDatabase(). \r\n\tInstall database to ";
			Console.WriteLine( INIT_MSG + _sqlserver );
			
			_myCommand = new SqlCommand();
			_myCommand.Connection = _myConn;
			_myCommand.CommandTimeout = SQL_TIMEOUT;

			if ( KEEP_OLD == nDBOption ) 
			{	
				// upgrade the db
				UpgradeExistingDB();
			} 
			else if ( CREATE_DB == nDBOption )
			{
				// An existing database is dropped from master. In SQL auth mode the vault login is
				// dropped too, while a Windows login is left alone.
				if ( VaultDatabaseDetected() ) 
				{
					Console.WriteLine("\tDropping the vault database and the vault user.");

					// drop the database and the user
					string sqlCmd = string.Format("{0}; DROP DATABASE {1}; ",
						USE_MASTER_DB, _databaseName);

					// if we're not windows auth, our login was 'sgvaultuser'
					// if we are, the login is someone elses - we should not revove him
					if( ! _bWindowsAuth )
					{
						sqlCmd += string.Format("EXEC sp_droplogin N'{0}';", GetSqlString(_vaultUser));
					}

					// This batch switches to master first so the connection is not using the
					// database it drops. A failure stops the install.
					SqlCommand myCommand = new SqlCommand( sqlCmd, _myConn );
					myCommand.CommandTimeout = SQL_TIMEOUT;
					try
					{
						myCommand.ExecuteNonQuery();
					}
					catch( Exception exDropDb )
					{
						Console.WriteLine( 
							String.Format("Database error dropping {0} database.  {1}",
							_databaseName, exDropDb.Message ));
						Console.Out.Flush();
						throw new InstallException(exDropDb.Message);
					}
				}
				else
				{
					Console.WriteLine("\tMaking sure we don't have a user login still hanging around.");
					// With no database present, this literal login name, the same as the default
					// _vaultUser, is still removed if it exists, so sp_addlogin in AddSqlData does
					// not collide with it.
					string cmd = "IF ( EXISTS (SELECT sid FROM syslogins WHERE name = 'sgvaultuser') ) ";
					cmd += "EXEC sp_droplogin N'sgvaultuser'";
					
					SqlCommand myComm = new SqlCommand( cmd, _myConn );
					myComm.CommandTimeout = SQL_TIMEOUT;
					try
					{
						myComm.ExecuteNonQuery();
					}
					catch(Exception exLogin )
					{
						Console.WriteLine("Error trying to remove sgvaultuser.\r\n  {0}", exLogin.Message );
						Console.Out.Flush();
						throw new InstallException(exLogin.Message);
					}
				}

				FormProgress dlg = new FormProgress("Creating the DorlaRen Vault database...");
				dlg.Show();

				try
				{
					// The order matters: the DDL creates the schema with any chosen collation,
					// then the upgrade script runs, then the stored procedures, then the data, and
					// finally AddSqlData calls procedures the scripts defined.
					DoSqlCommandsFromFile("vault_ddl.sql", "Creating the DorlaRen Vault database...", dlg);
					DoSqlCommandsFromFile("vault_upgrade.sql", "Upgrading DorlaRen Vault database...", dlg);
					DoSqlCommandsFromFile("vault_sp.sql", "Creating DorlaRen Vault stored procedures...", dlg);
					DoSqlCommandsFromFile("vault_data.sql", "Adding Data to DorlaRen Vault database...", dlg);

					Console.WriteLine();
					Console.WriteLine( "\tNow add some stuff not in the script..." );

					AddSqlData();
				} 
				catch( Exception sqlEx )
				{
					Console.WriteLine("CreateDatabase Error2: "+sqlEx.Message);
					Console.Out.Flush();
					throw new InstallException(sqlEx.Message);
				}
				finally
				{
					// The progress dialog is closed in finally, so it goes away on failure as
					// well.
					dlg.Close();
					dlg.Dispose();
				}
			}

			Console.WriteLine("CreateDatabase completed successfully.");
		}	// CreateDatabase

		private void DoSqlCommandsFromFile( string filename, string label, FormProgress dlg ) 
		{
			// Loads an embedded script, splits it into GO batches, and runs them in order on the
			// shared command while advancing the progress dialog once per batch. A failing batch
			// throws out of this method.
			Console.WriteLine("Executing commands in "+filename);
			StringBuilder sql = new StringBuilder();
			sql.Append( GetFile(filename) );

			string strLowerName = filename.ToLower();
			
			// add the collation if we are creating a database
			if( ( strLowerName.CompareTo("vault_ddl.sql" ) == 0 ) 
				&& _strDbCollation != null
				&& _strDbCollation.Length > 0 )
			{
				// Only vault_ddl.sql gets the chosen collation. For example, Latin1_General_CI_AS
				// turns the marker into " COLLATE Latin1_General_CI_AS". Without a collation the
				// marker stays a SQL comment and the server default is used.
				sql.Replace("--INSTALL_USE CCCCCCCC", string.Format(" COLLATE {0}",_strDbCollation) );
			}

			string data = sql.ToString();
			ArrayList list = GetSqlCommandsFromFile( data );
			// The bar's maximum is the batch count, so it reaches the end when the last batch
			// finishes.
			dlg.Max = list.Count;
			dlg.ResetProgress();
			dlg.Label = label;
			foreach( string cmd in list ) 
			{
				ExecuteSqlCommand(cmd);
				dlg.UpdateProgress();
			}
			Console.WriteLine("DoSqlCommandsFromFile completed successfully.");
		}// DoSqlCommandsFromFile

		/// <summary>
		/// Checks that the server is SQL Server 2000 (major version 8) or newer, then decides what
		/// to do with an existing database. With no database the result is CREATE_DB.
		/// Interactively, Yes means KEEP_OLD and Cancel means EXIT_INSTALL; No asks again, where
		/// Yes means CREATE_DB, No means KEEP_OLD and Cancel means EXIT_INSTALL. In command-line
		/// mode DROPDB selects CREATE_DB, otherwise KEEP_OLD.
		/// </summary>
		private int CheckSQLRequirements()
		{
			Console.WriteLine("Checking SQL requirements...");

			int nRetVal = EXIT_INSTALL;
			SqlCommand myCommand = null; 
			SqlDataReader myReader = null;

			string sql = USE_MASTER_DB;
			myCommand = new SqlCommand( sql, _myConn );
			myReader = myCommand.ExecuteReader();
			myReader.Close();			

			// xp_msver returns its text value in column 3, for example "8.00.2039".
			sql = "EXEC xp_msver ProductVersion";
			myCommand = new SqlCommand( sql, _myConn );
			myReader = myCommand.ExecuteReader();
			myReader.Read();
			string strProdVersion = myReader.GetString(3);
			Console.WriteLine("\tUser is trying to install Vault to Microsoft SQL version "+strProdVersion);
			myReader.Close();

			// Only the part before the first dot counts. "8.00.2039" gives 8 and passes;
			// "7.00.1063" gives 7 and returns WRONG_VER_DB.
			int nMajorVersion = Int32.Parse(strProdVersion.Split('.')[0]);
			if(nMajorVersion < 8)
			{
				Console.WriteLine("\tSQL version is not high enough.");
				MessageBox.Show(
					"You have version " + strProdVersion + 
					" of SQL, but SQL 2000 or better is required.", 
					MSGBOXTITLE );
				return WRONG_VER_DB;
			}
			
			bool bGotVaultDB = VaultDatabaseDetected();
			if ( ! bGotVaultDB ) 
			{
				Console.WriteLine("\tThe database sgvault does not exist. This is good.");
				// we will have to create this database
				nRetVal = CREATE_DB;		
			} 
			else 
			{
				Console.WriteLine("\tUser already has a sgvault database. Asking if they want to keep it or drop it.");
				if ( ! _CommandLineParamsSpecified ) 
				{
					DialogResult result = 
						MessageBox.Show("You already have a Vault database at this server. Do you want to keep this database?",
						MSGBOXTITLE, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button1);
					if ( result == DialogResult.Yes ) 
					{
						Console.WriteLine("\tUser wanted to keep existing database.");
						nRetVal = KEEP_OLD;
					} 
					else if ( result == DialogResult.No ) 
					{
						Console.WriteLine("\tUser said to drop it and create a new one. Asking for confirmation.");
						String warnDropDatabase = "Are you sure you want to drop your Vault database? \n"+
							"Choosing 'Yes' will permanently remove the database; 'No' will keep the " +
							"existing database, and 'Cancel' will cancel the install.";
					
						// The confirmation defaults to its second button (No), so pressing Enter
						// keeps the database.
						result = MessageBox.Show(warnDropDatabase,
							MSGBOXTITLE, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, 
							MessageBoxDefaultButton.Button2);
					
						if ( result == DialogResult.Yes ) 
						{
							Console.WriteLine("\tUser wanted to drop the existing database and user.");
							nRetVal = CREATE_DB;
						} 
						else if ( result == DialogResult.Cancel ) 
						{
							Console.WriteLine("\tUser canceled the dropping of the database.");
							nRetVal = EXIT_INSTALL;
						} 
						else 
						{
							Console.WriteLine("\tUser canceled the dropping of the database. Keeping existing database");
							nRetVal =  KEEP_OLD;
						}
					} 
					else 
					{
						Console.WriteLine("\tUser requested to cancel the installation without dropping or creating a Vault database.");
						nRetVal = EXIT_INSTALL;
					}
				} 
				else if (! _DropDBParamValue) 
				{
					Console.WriteLine("\tUser wanted to keep existing database.");
					nRetVal = KEEP_OLD;
				} 
				else if( _DropDBParamValue )
				{
					Console.WriteLine("\tUser specified the DROPDB param.");
					nRetVal = CREATE_DB;
				}
			}
			Console.WriteLine("CheckSQLRequirements completed successfully.");
			return  nRetVal;
		}// CheckSQLRequirements

		private void AddSqlData()
		{
			// Adds the rows the scripts do not contain: an RSA key, the admin user, the vault
			// user's login and access, and the default repository. It then switches the connection
			// back to master.
			Console.WriteLine("Adding installation specific data.");
			string sqlCmd = string.Format("USE {0}",_databaseName);
			ExecuteSqlCommand(sqlCmd);

			Console.WriteLine("\tGenerating RSA value.");
			string strKeyInfo = null;
			// A parameterless RSAKeyValue creates a new RSA key. ToXmlString(true) includes the
			// private parameters, and apostrophes are doubled before the XML is inserted.
			RSAKeyValue key = new RSAKeyValue();
			strKeyInfo = GetSqlString( key.Key.ToXmlString( true ));
			sqlCmd = string.Format( "INSERT INTO tblvaultsettings ( keyinfo ) VALUES (N'{0}')",
				strKeyInfo );
			ExecuteSqlCommand(sqlCmd);

			Console.WriteLine("\tAdding the admin user and putting him in a group.");
			// The admin gets user id 1, login "admin", the hashed password and security rights 7.
			// The OUTPUT variable is declared only so the procedure call is valid.
			string sql = "DECLARE @@userid [int]; EXEC spadduser @userid=1, @login=N'admin', @password=N'" + GetSqlString( _adminPwHashed ) +
				"', @name=N'Administrator', @email=N'', @description = N'System Administrator', @securityrights=7, @active=1, @newuserid=@@userid OUTPUT; ";
			ExecuteSqlCommand( sql );		

			// for full version we need to add the vault user
			// add sum stuff for installation specific stuff and set permissions for vault user
			Console.WriteLine( "\tAdd user '" + _vaultUser + "', grant him db access, and set as rolemember to database sgvault" );

			string cmdAddSgUser = "";
			if ( ! _bWindowsAuth )
			{
				cmdAddSgUser = string.Format("EXEC sp_addlogin N'{0}', N'{1}', N'{2}'; ",
					GetSqlString(_vaultUser), GetSqlString(_adminPw), _databaseName);
			}
			// In SQL auth mode the login is created first with the admin password. The database
			// user and db_owner role are granted in both modes.
			cmdAddSgUser += string.Format("EXEC sp_grantdbaccess N'{0}'; EXEC sp_addrolemember N'db_owner', N'{0}';",
				GetSqlString(_vaultUser));

			ExecuteSqlCommand( cmdAddSgUser );

			// add the default repository for sharing to come out standard
			Console.WriteLine("\tAdding Default Repository.");
			string strMergeableFileExtensions = VaultServiceSystem.GetVaultResourceString("MergeableFileExtensions");

			string strRootName = "$";
			// The default repository has root "$", and its path hash is computed by the same
			// GetStringHashCode used for the share rewrites. Mergeable extensions come from a
			// resource string split on commas.
			string strAddReposQuery = string.Format("DECLARE @x int;  EXEC spaddrepository @name=N'Default Repository', @userid=1, @rootname=N'{0}', @secenabled=0, @mergeablefileext=N'{1}', @splitchar=N',', @fullpathhash={2}, @repid=@x OUTPUT;",
				GetSqlString(strRootName),
				GetSqlString(strMergeableFileExtensions),
				VaultLib.Misc.GetStringHashCode(strRootName) );
			ExecuteSqlCommand(strAddReposQuery);

			// return to master database in case we let the uninstall run.
			ExecuteSqlCommand( USE_MASTER_DB );

			Console.WriteLine("AddSqlData completed successfully.");
		}//AddSqlData

		// so we can use the individal scripts to do sql updates, divide up the files using GO as a token for a command break
		// nobody else uses GO so we can't use the syntax
		private ArrayList GetSqlCommandsFromFile( string strSqlFile )
		{
			// create a container to put individual commands within the file
			ArrayList arrMultCommands = new ArrayList();
			// Cuts the script at each "\nGO". For each cut it keeps the trimmed text before it
			// when non-empty, then removes that text plus the three characters of "\nGO". For
			// "A\r\nGO\r\nB\r\nGO\r\n" this yields "A" and "B". Text after the last GO is never
			// added, so every batch must end with a GO line.
			int col;
			for ( col = strSqlFile.IndexOf("\nGO",0); col!=-1; col = strSqlFile.IndexOf("\nGO",0) )
			{
				string strSqlCommand = strSqlFile.Substring( 0, col );
				// make sure we remove any line breaks at the end
				strSqlCommand = strSqlCommand.Trim();

				if(strSqlCommand.Length != 0)
				{
					arrMultCommands.Add( strSqlCommand );
				}

				strSqlFile = strSqlFile.Remove( 0, col + 1 + 2 );
			}
			Console.WriteLine("We have {0} commands.", arrMultCommands.Count );
			return arrMultCommands;
		}// GetSqlCommandsFromFile

		// for strings that are inserted with their content into a database, this
		//	make sure that apostrophes are nested as required by SQL
		private string GetSqlString( string str )
		{
			// Doubles each apostrophe so values fit inside N'...' literals; for example, O'Neil
			// becomes O''Neil. A null argument throws.
			return str.Replace( "'", "''" );
		}// GetSqlString 

		/// <summary>
		/// Reuses the shared _myCommand (set up in CreateDatabase with the connection and the long
		/// timeout). Errors are logged and rethrown, so a failing script statement stops the
		/// install.
		/// </summary>
		private void ExecuteSqlCommand( string cmd )
		{
			if( null == _myCommand ) 
			{
				_myCommand = new SqlCommand(cmd);
			} 
			else 
			{
				_myCommand.CommandText = cmd;
			}
				
			SqlDataReader dr = null;
			try 
			{
				// Every statement runs through ExecuteReader. The reader is closed immediately in
				// finally so the connection is free for the next statement, and errors are logged
				// before being rethrown.
				dr = _myCommand.ExecuteReader();
			} 
			catch( Exception e ) 
			{
				Console.WriteLine("Exception executing SQL command: " + cmd + 
					"\r\n\tException: " + e.Message );
				Console.Out.Flush();
				throw;
			} 
			finally 
			{
				if ( null != dr ) 
				{
					dr.Close();
				}		
			} // finally
		} // ExecuteSqlCommands

		#endregion install steps

		#region uninstall

		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			// Only the base Uninstall runs. None of the saved state keys are read here.
			base.Uninstall( savedState );
		}	// Uninstall

		#endregion uninstall

		#region iis user request

		private void RequestUser() 
		{
			// Overrides the IIS-derived identity according to _nAuthType. SYSTEMAUTH builds
			// DOMAIN\MACHINE$, so domain CORP and machine WEB01 give CORP\WEB01$. CUSTOMAUTH takes
			// CUSTOMNAME. Any other value leaves the identity unchanged.
			Console.WriteLine("Entered RequestUser()");
			if ( MACHINEAUTH != _nAuthType ) 
			{
				if ( SYSTEMAUTH == _nAuthType ) 
				{
					_netIdentityUser = string.Format("{0}\\{1}$", 
						Environment.UserDomainName,
						Environment.MachineName
						);
				}
				else if ( CUSTOMAUTH == _nAuthType ) 
				{
					_netIdentityUser = _strIdentityLogin;
				}
			}			
			Console.WriteLine("RequestUser completed successfully.");
		} // RequestUser

		private bool GrantLogin() 
		{
			// Ensures that _netIdentityUser has a SQL Server Windows login: it looks the name up
			// in syslogins without regard to case and calls sp_grantlogin when it is absent. Any
			// outcome other than success shows a message and throws, so the method only ever
			// returns true.
			Console.WriteLine("Entered GrantLogin()");
			bool hasLogon = false;
			bool retval = false;

			// Apostrophes are doubled because the name is inserted into quoted literals in both
			// statements below.
			string login = _netIdentityUser.Replace( "'", "''" );

			Console.WriteLine("\tLogin begin used is: " + login);

			// find out if we have this login as a SQL Server account
			SqlCommand cmd = new SqlCommand(
				String.Format(
				"SELECT count(sid) FROM syslogins WHERE LOWER(name)='{0}'",login.ToLower()),
				_myConn);

			try 
			{
				object count = cmd.ExecuteScalar();
				// A lookup error leaves hasLogon false, so the code goes on to try sp_grantlogin.
				hasLogon = ( count != null && (int)count != 0 );
				retval = hasLogon;
			} 
			catch( Exception sqle ) 
			{
				Console.WriteLine("Error in GrantLogin: {0}", sqle.Message );
				Console.Out.Flush();
			}

			// if we don't have the login as a SQL Server account add the account
			if( ! hasLogon ) 
			{
				// grant access to database by granting login
				SqlParameter ret = new SqlParameter();
				ret.Direction = ParameterDirection.ReturnValue;
				ret.SqlDbType = SqlDbType.Int;
					
				SqlCommand cmdLogin = new SqlCommand(
					String.Format("sp_grantlogin @loginame='{0}'",login),
					_myConn);

				cmdLogin.Parameters.Add( ret );
			
				try 
				{
					cmdLogin.ExecuteNonQuery();

					// only update to true if success
					//	value is 0 upon success
					if( ( ret.Value != System.DBNull.Value ) && ( (int)ret.Value == 0 ) )
					{
						retval = true;
					}
				} 
				catch( Exception e ) 
				{
					Console.WriteLine("The stored procedure to grant a Windows Login database access failed.  {0}",
						e.Message );
					Console.Out.Flush();
				}
			}// if nothing in syslogins then add 
			else 
			{
				Console.WriteLine( "\t{0} exists. Nothing to do.", login );
			}// endif trying to add NT Login

			if ( ! retval ) 
			{
				string strMsg = string.Format(
					"The user, {0}, could not be added as a SQL Server login.  Please verify the windows account exists on this machine. \n\nNote, on some database collations check the case of the user's name.",
					login );
				Console.WriteLine(strMsg);
				MessageBox.Show(strMsg, MSGBOXTITLE );
				throw new InstallException( strMsg );
			}
			
			Console.WriteLine("GrantLogin completed successfully.");
			return retval;
		}// GrantLogin

		// figure out whether we're in IIS 5 or 6 (and if 6, is it in process isolation?)
		// when in process isolation it's NT AUTHORITY\NETWORK SERVICE
		// when in 5 or 6 in just basic, it's the MACHINE\ASPNET
		private string GetIISProcessUser() 
		{
			// Reads the IIS major version from the W3SVC parameters in the registry. If the key or
			// value is missing, the exception is logged and version stays 5. Version 6 or higher
			// selects NETWORK SERVICE; anything lower keeps MACHINE\ASPNET.
			Console.WriteLine("Entered GetIISProcessUser.");

			string user = _netIdentityUserIIS5;
			int version = 5;
			RegistryKey reg = null;

			try 
			{
				reg = Registry.LocalMachine.OpenSubKey( 
					@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters");
				version = (int)reg.GetValue("MajorVersion");
				Console.WriteLine("\tRegistry return major version {0} of IIS.", version);
			} 
			catch( Exception e ) 
			{
				Console.WriteLine("Error looking for IIS version: \r\n\t" + e.Message );
				Console.Out.Flush();
			} 
			finally 
			{
				if( null != reg ) 
				{
					reg.Close();
				}
			}

			// For example, MajorVersion 6 gives NT AUTHORITY\NETWORK SERVICE, while 5 or a failed
			// read gives MACHINE\ASPNET.
			if(version >= 6)
			{
				user = _netIdentityUserIIS6;
			}

			Console.WriteLine("\tIIS Process Model user: " + user);

			Console.WriteLine("GetIISProcessUser completed successfully.");

			return user;

		}// GetIISProcessUser

		#endregion iis user request

		#region Component Designer generated code
		
		private void InitializeComponent() 
		{
			components = new System.ComponentModel.Container();
		}
		
		#endregion

	} // class Installer1
}// namespace
