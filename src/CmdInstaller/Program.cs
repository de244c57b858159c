using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics;

namespace CmdInstaller
{
    /// <summary>
    /// Decides whether the agent needs a full silent install, only a configuration swap with a
    /// service restart, or nothing, and logs each step to log.txt in the working directory.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            bool forceInstall = false;
            string appMasthead = "lab.bigfix.me";
            string besMasthead = "";
            char[] charSeparators = new char[] { '=' };

            foreach (string arg in args)
            {
                // Only the check trims the argument. The split uses the raw argument, limited to
                // two parts, so "/root=a=b" gives "a=b". "/root=" alone gives an empty server
                // name.
                if (arg.Trim().StartsWith("/root="))
                {
                    string[] result = arg.Split(charSeparators, 2);
                    if (result.Length > 1)
                        appMasthead = result[1];
                }
                else if (arg.Trim().StartsWith("/force"))
                {
                    // Any argument starting with /force sets this, and it skips all registry
                    // checks.
                    forceInstall = true;
                }
            }

            // Let's make sure we have a valid drive to work with which may not always be c:\
            string workingDirectory = Directory.GetCurrentDirectory().Substring(0, 1) + ":\\temp";
            // Attempt to create a ..\temp folder, if none exists, let's create one, if we fail let's fall back to the current directory
            if (!Directory.Exists(workingDirectory))
            {
                // The drive letter is taken from the current directory, so a run from D:\tools
                // works in D:\temp. If that folder can't be created, the current directory itself
                // is used.
                try
                {
                    Directory.CreateDirectory(workingDirectory);
                }
                catch
                {
                    workingDirectory = Directory.GetCurrentDirectory();
                }
            }
            // Attempt to setup a \BESClientInstallTEMP subdirectory
            string temp = workingDirectory + "\\BESClientInstallTEMP";
            if (!Directory.Exists(temp))
            {
                try
                {
                    Directory.CreateDirectory(temp);
                    // The working directory only moves into the subfolder when this run creates
                    // it. If the subfolder already exists, files go to its parent.
                    workingDirectory = temp;
                }
                catch
                {
                    // Moving on, keep using the parent folder.
                }
            }
            // Setup some Variables
            string currentInstallFolder = "";
            string currentVersion = "";
            RegistryKey currentBigFixSubKey = null;
            bool triggerInstall = false;

            // The log is opened in append mode, so repeated runs add to one log.txt. Cleanup
            // deliberately leaves it in place.
            string logFilePath = workingDirectory + "\\log.txt";
            using (StreamWriter log = new StreamWriter(logFilePath, true))
            {
                WriteLog(log, "Starting BES Client - Custom Installer");

                // before we do the rest of strange .. let's determine if the version is the current version and if we can write out our mast head file given the
                // currently installed integrity of the systems
                if (forceInstall == false)
                {
                    // Retrieve Current Masthead
                    //using 32bit to 64bit redirection in WOW, then navigate down the big fixSubKey
                    RegistryKey bigFixSubKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node");
                    // The Wow6432Node key serves as the 64-bit test. The client's key is then read
                    // from under it.
                    if (bigFixSubKey != null)
                    {
                        WriteLog(log, "Found a 64 bit endpoint.");
                        bigFixSubKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\BigFix\\EnterpriseClient");
                    }
                    else
                    {
                        WriteLog(log, "Found a 32 bit endpoint.");
                        bigFixSubKey = Registry.LocalMachine.OpenSubKey("Software\\BigFix\\EnterpriseClient");
                    }
                    // ok, we found BigFix, let's grab some details
                    if (bigFixSubKey != null)
                    {
                        WriteLog(log, "Searching for Registry subValue 'Version' and 'EnterpriseClientFolder' within the BigFix subKey");
                        // Scanning value names means an absent value leaves its variable empty
                        // instead of calling ToString on null.
                        foreach (string subValue in bigFixSubKey.GetValueNames())
                        {
                            if (subValue.Trim() == "Version")
                            {
                                currentVersion = bigFixSubKey.GetValue("Version").ToString().Trim();
                                WriteLog(log, "Found 'Version' = " + currentVersion);
                            }
                            if (subValue.Trim() == "EnterpriseClientFolder")
                            {
                                currentInstallFolder = bigFixSubKey.GetValue("EnterpriseClientFolder").ToString().Trim();
                                WriteLog(log, "Found 'EnterpriseClientFolder' = " + currentInstallFolder);
                            }

                        }

                        // An empty version counts as no usable install and triggers a full
                        // install.
                        if (currentVersion != "")
                        {
                            WriteLog(log, "Looking for Current Infrastructure Configuration");
                            // besMasthead stays empty if GlobalOptions or its ServerName value is
                            // missing.
                            currentBigFixSubKey = bigFixSubKey.OpenSubKey("GlobalOptions");
                            if (currentBigFixSubKey != null)
                            {
                                foreach (string subValue in currentBigFixSubKey.GetValueNames())
                                {
                                    if (subValue.Trim() == "ServerName")
                                        besMasthead = currentBigFixSubKey.GetValue("ServerName").ToString();
                                }
                                WriteLog(log, "Installed client attached to " + besMasthead);
                            }
                            else
                            {
                                WriteLog(log, "Unable to retrieve Current Infrastructure");
                            }
                            // ok, we found the version, let's double check the version
                            if (currentVersion == Assembly.GetExecutingAssembly().GetName().Version.ToString())
                            {
                                WriteLog(log, "current version installed, but it may be corrupted, let's look even closer");
                                // we found the current version installed, let's double check the integrity
                                if (!File.Exists(currentInstallFolder + "\\BESClient.exe"))
                                {
                                    triggerInstall = true;
                                    WriteLog(log, "Installation is corrupted, trigger install");
                                }
                                else
                                {
                                    WriteLog(log, "Installation is NOT corrupted");
                                }
                                // end check client integrity
                            }
                            else
                            {
                                // version check
                                WriteLog(log, "Invalid version installed, trigger install");
                                triggerInstall = true;
                            }
                        }
                        else
                        {
                            // version/install folder check
                            triggerInstall = true;
                            WriteLog(log, "Invalid version registry value, trigger install");
                        }
                    }
                    else
                    {
                        // no registry setting - we'll default to reinstall
                        WriteLog(log, "BES Not installed, trigger install");
                        triggerInstall = true;
                    }
                    // the registry has everything we need to make a good decision on triggering an installation
                }
                else
                {
                    // forceInstall == true, so by pass all the previous checks
                    WriteLog(log, "User forcing installation");
                }
                // Final check for MASTHEAD settings
                if ((forceInstall == false) && appMasthead != besMasthead && besMasthead != "")
                {
                    // we found the current version installed and the masthead dont match, lets trigger an install
                    // we just need to over write the masthead file.
                    WriteLog(log, "Mastheads different, swaping them out");
                }
                if (forceInstall)
                    WriteLog(log, "User forcing installation");

                // Check for service EXISTENCE
                WriteLog(log, "Check to see if the BESClient service currently exists");
                // Service existence is read once here. Both the ACL reset and the configuration
                // swap rely on this value.
                bool clientService = ServiceExists("BESClient");

                if (clientService)
                {
                    WriteLog(log, "BESClient Service Exists");
                }
                else
                {
                    WriteLog(log, "BESClient Service Does Not Exist");
                }

                // ok - let's figure out if we really want to trigger the installer
                if (triggerInstall || forceInstall || (appMasthead != besMasthead))
                {
                    // ok, let's reset permissions on the BESClient service - has to be done before a new installation.
                    WriteLog(log, "Trigger Installer Package");
                    // The ACL reset runs before either the swap or the install, and only when the
                    // service exists.
                    if (clientService)
                    {
                        // See Microsoft KB 914165 :: http://support.microsoft.com/kb/914165
                        WriteLog(log, "Reseting ACL's on BESClient Service");
                        ProcessStartInfo reset = new ProcessStartInfo();
                        reset.CreateNoWindow = false;
                        reset.UseShellExecute = false;
                        reset.RedirectStandardOutput = true;
                        reset.FileName = Environment.SystemDirectory + "\\sc.exe";
                        reset.WindowStyle = ProcessWindowStyle.Hidden;
                        // The descriptor is passed unchanged to sc sdset. Success is judged only
                        // by "SUCCESS" appearing in its output, not by the exit code.
                        reset.Arguments = "sdset \"BESClient\" D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SO)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";
                        try
                        {
                            using (Process p = Process.Start(reset))
                            {
                                WriteLog(log, "Waiting for ACL Update Exit");
                                // Standard output is read to the end before WaitForExit so the
                                // child cannot block on a full pipe.
                                string result = p.StandardOutput.ReadToEnd();
                                p.WaitForExit();
                                if (result.Contains("SUCCESS"))
                                {
                                    WriteLog(log, "ACL Update Successful");
                                }
                                else
                                {
                                    WriteLog(log, "ACL Update Failed");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog(log, "An Error Occured during ACL Update   " + e.Message);
                        }
                    }

                    // intelligent decide - if we are not forcing  AND the masthead is different AND it's not an initial install which would be "", we can just mount the new masthead and restart
                    // the service, no reason to fire off an install.

                    if ((!triggerInstall && !forceInstall) && (appMasthead != besMasthead))
                    {
                        if (clientService)
                        {
                            // This check prevents an error for when there is no besclient service in cases of partially damaged clients w/o corrupting the rest of the clients folder
                            WriteLog(log, "Starting Export of the " + appMasthead + ".afxm file");
                            // ExportResource always saves a .afxm resource as masthead.afxm, which
                            // is the name the copy below reads.
                            ExportResource(log, workingDirectory, appMasthead + ".afxm");
                            WriteLog(log, "Finished Export of the " + appMasthead + ".afxm file");

                            string result = "";
                            WriteLog(log, "Stopping BESClient Service");
                            // An empty string means success. Otherwise it holds the exception
                            // text, including a timeout after 120 seconds.
                            result = StopService("BESClient", 120);
                            if (result == "")
                            {
                                WriteLog(log, "Service Stop Successful");
                                bool mastheadReplaced = false;
                                try
                                {
                                    WriteLog(log, "Overwriting existing masthead with " + appMasthead + ".afxm");
                                    // This overwrites ActionSite.afxm in the install folder while
                                    // the service is stopped. A failure is logged, the data folder
                                    // is kept and the service is started again.
                                    File.Copy(workingDirectory + "\\masthead.afxm", currentInstallFolder + "\\ActionSite.afxm", true);
                                    mastheadReplaced = true;
                                    WriteLog(log, "Overwriting existing masthead Successful");
                                }
                                catch (Exception e)
                                {
                                    WriteLog(log, "Overwriting existing masthead Failed   " + e.Message);
                                }
                                string currentDataFolder = currentInstallFolder + "\\__BESData";
                                if (mastheadReplaced)
                                {
                                    try
                                    {
                                        WriteLog(log, "Deleting " + currentDataFolder);
                                        // The data folder is removed only once the masthead is
                                        // replaced. The service is started even if this delete fails.
                                        Directory.Delete(currentDataFolder, true);
                                        WriteLog(log, "Delete " + currentDataFolder + "  Successful");
                                    }
                                    catch (Exception e)
                                    {
                                        WriteLog(log, "Delete " + currentDataFolder + " Failed   " + e.Message);
                                    }
                                }
                                WriteLog(log, "Starting BESClient Service");
                                result = StartService("BESClient", 120);
                                if (result == "")
                                {
                                    WriteLog(log, "Service Start Successful");
                                }
                                else
                                {
                                    WriteLog(log, "Service Start Failed:  " + result);
                                }
                            }
                            else
                            {
                                WriteLog(log, "Service Stop Failed:  " + result);
                            }
                        }
                        else
                        {
                            WriteLog(log, "Service Does Not Exist");
                        }
                    }
                    else // the normal install logic - but we need to be aware of a missing service - which could happen in those ODD broken client scenarios.
                    {
                        // ok, let's pull out the resource files we need to complete the install
                        WriteLog(log, "Starting Export of the setup.exe file");
                        // Export failures are only logged. The File.Exists check below is what
                        // stops the install when a file is missing.
                        ExportResource(log, workingDirectory, "setup.exe");
                        WriteLog(log, "Finished Export of the setup.exe file");

                        WriteLog(log, "Starting Export of the " + appMasthead + ".afxm file");
                        ExportResource(log, workingDirectory, appMasthead + ".afxm");
                        WriteLog(log, "Finished Export of the " + appMasthead + ".afxm file");
                        // sanity check to make sure we have the files we need.
                        if (File.Exists(workingDirectory + "\\setup.exe") && File.Exists(workingDirectory + "\\masthead.afxm"))
                        {
                            // ok, we should have everything we need to complete the install
                            // triggering install in SILENT mode.
                            try
                            {
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.CreateNoWindow = false;
                                startInfo.UseShellExecute = false;
                                startInfo.FileName = workingDirectory + "\\setup.exe";
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                // These arguments request a silent run. WaitForExit has no
                                // timeout, so this process waits as long as setup runs.
                                startInfo.Arguments = "/s /v/qn";
                                try
                                {
                                    using (Process exeProcess = Process.Start(startInfo))
                                    {
                                        WriteLog(log, "Waiting for Installation Exit");
                                        exeProcess.WaitForExit();
                                    }
                                    WriteLog(log, "Installation completed");
                                }
                                catch (Exception e)
                                {
                                    WriteLog(log, "An Installation Error Occured   " + e.Message);
                                }
                            }
                            catch (Exception e)
                            {
                                WriteLog(log, "Error setup the process object:   " + e.Message);
                            }
                        }
                        else
                        {
                            // something failed during the resource exports, we should just bail.
                            WriteLog(log, "Unable to proceed, missing Setup.exe and/or masthead.afxm");
                        }
                    }
                    // Cleanup runs after both the swap and the install paths. It removes only
                    // setup.exe and masthead.afxm.
                    WriteLog(log, "Clean-up resource files");
                    // clean up the mess
                    try
                    {
                        // leaving log.txt file behind, so we can recover the installation log.
                        if (File.Exists(workingDirectory + "\\setup.exe"))
                            File.Delete(workingDirectory + "\\setup.exe");
                        if (File.Exists(workingDirectory + "\\masthead.afxm"))
                            File.Delete(workingDirectory + "\\masthead.afxm");
                    }
                    catch (Exception e)
                    {
                        WriteLog(log, "Error occured while trying to clean-up resource files   " + e.Message);
                    }
                }
                else
                {
                    // ok, not triggering the installer logic
                    WriteLog(log, "Do NOT Trigger Installer");
                }
                WriteLog(log, "BES Client - Custom Installer Complete");
            } // dispose of the log file
        } // end main

        static void WriteLog(StreamWriter log, string str)
        {
            // The timestamp uses the current culture's date format.
            log.WriteLine(DateTime.Now.ToString() + " ::  " + str);
        }

        /// <summary>
        /// The resource name is the assembly name plus ".Resources." plus the file name, so an
        /// assembly named Setup looks up "Setup.Resources.setup.exe". A missing resource gives a
        /// null stream, the BinaryReader constructor throws, and the method returns after logging,
        /// writing nothing.
        /// </summary>
        static void ExportResource(StreamWriter log, string path, string rs)
        {
            WriteLog(log, "Starting Extraction Process on " + rs);
            Stream fs = null;
            BinaryReader binaryReader = null;
            try
            {
                Assembly assmb = Assembly.GetExecutingAssembly();
                string nspace = assmb.GetName().Name;
                string resourceName = nspace + ".Resources." + rs;
                WriteLog(log, "Source: " + resourceName);
                fs = assmb.GetManifestResourceStream(resourceName);
                binaryReader = new BinaryReader(fs);
            }
            catch (Exception e)
            {
                WriteLog(log, "Error while finding and isolating Source:  " + e.Message);
            }
            if (binaryReader == null)
            {
                WriteLog(log, "Unable to locate resource " + rs);
                return;
            }
            // Every .afxm resource is written under the fixed name masthead.afxm, whatever the
            // server name.
            if (rs.EndsWith(".afxm"))
                rs = "masthead.afxm";
            WriteLog(log, "Destination: " + path + "\\" + rs);
            try
            {
                // FileMode.Create replaces any file of the same name left by an earlier run.
                FileStream codeFile = new FileStream(path + "\\" + rs, FileMode.Create);
                using (BinaryWriter sw = new BinaryWriter(codeFile))
                {
                    // The whole resource is read in one call, and its length is cast to int.
                    sw.Write(binaryReader.ReadBytes((int)fs.Length));
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                WriteLog(log, "Error while writing resource file:  " + e.Message);
            }
            finally
            {
                // Closing the reader also closes the resource stream, whether the write succeeded
                // or failed.
                binaryReader.Close();
            }
            WriteLog(log, "Completed Extraction Process on " + rs);
        }

        /// <summary>
        /// Service names are compared exactly, so case matters.
        /// </summary>
        static bool ServiceExists(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController thisService in services)
            {
                if (thisService.ServiceName == serviceName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string on success, or else the exception message. Starting a service
        /// that is already running throws, so that case is reported as a failure.
        /// </summary>
        static string StartService(string serviceName, int timeoutSeconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Same contract as StartService, waiting for Stopped instead of Running. A service that
        /// is already stopped is not stopped again.
        /// </summary>
        static string StopService(string serviceName, int timeoutSeconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);

                if (service.Status != ServiceControllerStatus.Stopped)
                    service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
