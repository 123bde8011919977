using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Configuration.Install;
using System.IO;
using System.ComponentModel;

namespace CustomActions
{
    /// <summary>
    /// install custom actions executed during MSI setup.
    /// </summary>
    [RunInstaller(true)]
    public class CustomActionsInstaller : Installer
    {
        private const string cDevenvInstallKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\VisualStudio\9.0";
        private string[] _projectAssemblies = new string[] { "Microsoft.TeamFoundation.OfficeIntegration.Common.dll",
                                                             "Microsoft.TeamFoundation.OfficeIntegration.Project.dll"};
        private string[] _psmomAssemblies = new string[] { "psm_oms.dll",
                                                           "Interop.ProductStudio.dll" };

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // The check runs after the base install, so a running DevEnv process aborts the
            // install and triggers rollback.
            EnsureApplicationsShutdown();
            InstallProjectComponents();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            //open the readme file on commit of setup
            try
            {
                string installDir = Context.Parameters["TARGETDIR"];
                string readmeFile = Path.Combine(installDir, "ReadMe.htm");
                Process.Start(readmeFile);
            }
            catch (Exception exception)
            {
                // A missing or unopenable readme is only traced and never fails the commit.
                Trace.WriteLine("Error in invoking readme file: " + exception.Message);
            }

            //devenv /setup to ensure that the componentmodelcache file gets regenerated
            SetupDevEnv(false);
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Base uninstall is skipped when no saved state exists, but the cache refresh still
            // runs.
            if (savedState != null)
            {
                base.Uninstall(savedState);
            }

            RevertProjectInstallChanges();
            SetupDevEnv(true);
        }

        public override void Rollback(IDictionary savedState)
        {
            // Base rollback runs only when install recorded some state; a null or empty dictionary
            // skips it.
            if ((savedState != null) && (savedState.Count > 0))
            {
                base.Rollback(savedState);
            }
            RevertProjectInstallChanges();
        }

        private void InstallProjectComponents()
        {
            string installPath = Context.Parameters["TARGETDIR"];
            string projectBinPath = Path.Combine(installPath, "ProjectBin");
            string devenvPath = Path.Combine(GetDevEnvPath(), "PrivateAssemblies");

            //replace the project assemblies to add extensibility features in VS
            foreach (string projectAssembly in _projectAssemblies)
            {
                string assemblyPath = Path.Combine(projectBinPath, projectAssembly);
                string targetFilePath = Path.Combine(devenvPath, projectAssembly);
                string renamedAssembly = Path.Combine(devenvPath, GetRenamedProjectAssemblyName(projectAssembly));

                //ensure that the assemblies that were shipped initially are present on user machine before installing ours.
                //it is possible that the current assembly could be missing due to incorrect uninstallation of the msi earlier.
                //if that's the case then inform the user to reinstall tfs client.
                if (!File.Exists(targetFilePath))
                {
                    // Stops before anything is moved, so a missing shipped file leaves the loop
                    // without a backup of a file that does not exist.
                    throw new InstallException(string.Format("Could not find Team Foundation installed file {0}. Please reinstall Team Foundation Client and try again", targetFilePath));
                }

                try
                {
                    //if there is no renameassembly, create one.
                    if (!File.Exists(renamedAssembly))
                    {
                        // The shipped assembly is moved aside only once; on a rerun the existing
                        // .Original.dll is kept, so a previously installed custom copy never
                        // overwrites the saved original.
                        File.Move(targetFilePath, renamedAssembly);
                    }

                    //now copy the custom assembly
                    File.Copy(assemblyPath, targetFilePath, true);
                }
                catch (Exception exception)
                {
                    throw new InstallException(string.Format("Could not replace Team Foundation Client assembly {0}. Make sure you have access to replace team foundation assemblies. Additional details: {1}",
                        targetFilePath, exception.Message), exception);
                }

                //copy psmomaddin stuff as well
                foreach (string psmomAssembly in _psmomAssemblies)
                {
                    // These copies run once per project assembly, overwriting the same files each
                    // pass, and are outside the try, so a failure here surfaces as the raw IO
                    // exception rather than an InstallException.
                    File.Copy(Path.Combine(installPath, psmomAssembly), Path.Combine(devenvPath, psmomAssembly), true);
                }
            }
        }

        private void RevertProjectInstallChanges()
        {
            try
            {
                string devenvPath = Path.Combine(GetDevEnvPath(), "PrivateAssemblies");
                foreach (string projectAssembly in _projectAssemblies)
                {
                    string renamedAssembly = Path.Combine(devenvPath, GetRenamedProjectAssemblyName(projectAssembly));
                    string targetFilePath = Path.Combine(devenvPath, projectAssembly);
                    //only rollback if our assemblies exist there
                    if (File.Exists(renamedAssembly))
                    {
                        // The saved original is copied back whether or not a target file exists,
                        // then the .Original.dll is deleted, so after this step the target is the
                        // restored original.
                        File.Copy(renamedAssembly, targetFilePath, true);

                        File.Delete(renamedAssembly);
                    }
                }

                //remove psmomaddin stuff as well
                foreach (string psmomAssembly in _psmomAssemblies)
                {
                    string psmomTargetPath = Path.Combine(devenvPath, psmomAssembly);
                    if (File.Exists(psmomTargetPath))
                    {
                        File.Delete(psmomTargetPath);
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are only traced, so a partial revert never fails uninstall; a file left
                // in place stays where it is.
                Trace.WriteLine("Error in reverting project install changes: " + exception.Message);
            }
        }

        private static void EnsureApplicationsShutdown()
        {
            // Process names are given without the .exe extension; any match, however many, blocks
            // install.
            Process[] devenvProcesses = Process.GetProcessesByName("DevEnv");
            if ((devenvProcesses != null) && (devenvProcesses.Length > 0))
            {
                throw new InstallException("An instance of VS is running. Please stop that instance and restart setup.");
            }
        }

        private void SetupDevEnv(bool ignoreErrors)
        {
            //run the devenv /setup utility to ensure that files are setup.
            //This step is recommended after installing a client so that the binaries that we copy get
            //synced with the package caches on the machine.
            try
            {
                string devenvPath = Path.Combine(GetDevEnvPath(), "devenv.exe");
                Process devenvProcess = new Process();
                devenvProcess.StartInfo.FileName = devenvPath;
                devenvProcess.StartInfo.Arguments = "/setup";
                devenvProcess.Start();
                // Blocks until devenv /setup exits so the caches are rebuilt before the installer
                // step returns.
                devenvProcess.WaitForExit();
            }
            catch (Exception exception)
            {
                // Commit passes false so a failed /setup fails setup; uninstall passes true so
                // removal finishes even if devenv cannot run.
                if (!ignoreErrors)
                {
                    throw new InstallException(exception.Message, exception);
                }
            }
        }

        private string GetRenamedProjectAssemblyName(string projectAssembly)
        {
            // For example "Microsoft.TeamFoundation.OfficeIntegration.Common.dll" becomes
            // "Microsoft.TeamFoundation.OfficeIntegration.Common.dll.Original.dll".
            return projectAssembly + ".Original.dll";
        }

        private string GetDevEnvPath()
        {
            // A missing key or value yields an empty string, which is treated as VS not being
            // installed.
            string vsInstallPath = Convert.ToString(Registry.GetValue(cDevenvInstallKey, "InstallDir", string.Empty));
            if ((vsInstallPath == null) || (vsInstallPath.Length == 0))
            {
                throw new InstallException(string.Format("Could not find VS install path registry key {0}. Make sure VS is installed and rerun setup", cDevenvInstallKey));
            }

            // The returned directory is used both for devenv.exe and as the parent of
            // PrivateAssemblies.
            return vsInstallPath;
        }
    }
}
