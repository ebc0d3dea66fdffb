/*
 * Runs a command-line backup client: it loads the shared service settings (or builds defaults),
 * sets up file paths, diagnostics, communication and e-mail services, logs in with the parsed
 * arguments, and then dispatches a backup, restore, delete or dir command. All setup goes through
 * Singleton<ServiceSettingsEngine>.Instance, so settings must exist before diagnostics and
 * services read from them, and login runs before the task. Every outcome, including exceptions,
 * becomes an ICommandResult that ProcessCommandRun turns into exit code 0 or 1. ConsoleTracing
 * prints step timings when the BA_TRACE environment variable is set.
 */
using BackupAgent.Common.Command.Library;
using BackupAgent.Common.Entities.Settings;
using BackupAgent.ConsoleHelper;
using BackupAgent.ConsoleHelper.Commands;
using BackupAgent.Diagnostics.Interfaces;
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Reflection;
using BackupAgent.Known.Objects.Framework;
using BackupAgent.Service.Communication;
using BackupAgent.Utils.IO;

namespace BackupAgent.ConsoleApp
{
    internal class EntryPoint
    {
        private const string TempFolderName = "Temp";
        private const string SettingsFolder = "SettingsFolder";
        private const string TempFolder = "TempFolder";

        /// <summary>
        /// Builds a table keyed by TaskType and runs the matching command with parameters the
        /// parser produced for that task; only these four tasks have entries, so any other task
        /// yields a null command.
        /// </summary>
        private static ICommandResult RunCommand(BCRequestParser parser)
        {
            Hashtable commands = new Hashtable();
            commands[TaskType.Backup] = new BackupCommand();
            commands[TaskType.Restore] = new RestoreCommand();
            commands[TaskType.Delete] = new DeleteCommand();
            commands[TaskType.Dir] = new DirCommand();

            CommandParameters p = parser.GetCommandParams(parser.Task);
            AbstractCommand cmd = (AbstractCommand)commands[parser.Task];
            cmd.SetCommandParameters(p);
            return cmd.Execute();
        }

        /// <summary>
        /// Maps a result to the process exit code, 0 for success and 1 for failure; on success the
        /// message is printed only when BCHelper.IsContainsData accepts it, on failure the
        /// exception is passed to ProcessException.
        /// </summary>
        private static int ProcessCommandRun(ICommandResult cmdResult)
        {
            int _return = 0;
            if (cmdResult.IsSuccessful())
            {
                string message = cmdResult.Message;
                if (BCHelper.IsContainsData(message))
                {
                    Console.WriteLine(message);
                }
            }
            else
            {
                _return = 1;
                Exception e = cmdResult.GetException();
                ProcessException pe = new ProcessException();
                pe.Process(e);                
            }
            return _return;
        }

        /// <summary>
        /// Requires an .exe.config beside the assembly and combines the assembly folder with the
        /// SettingsFolder app setting, e.g. C:\App plus "Settings" gives C:\App\Settings; unlike
        /// GetSettingPath it does not check for an empty setting or for ServiceSettings.xml.
        /// </summary>
        private static string GetSettingsPathFromConfig()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string path = Path.GetDirectoryName(assembly.Location);
            string exeConfig = assembly.Location + ".config";
            if (!File.Exists(exeConfig))
            {
                throw new SettingsNotFoundException();
            }
            string settingsPath = ConfigurationSettings.AppSettings[SettingsFolder];
            return Path.Combine(path, settingsPath);
        }

        /// <summary>
        /// Returns the settings folder only when ServiceSettings.xml exists inside it; an empty
        /// string means no file, which Main takes as the signal to use defaults, while a missing
        /// config or empty SettingsFolder setting throws instead.
        /// </summary>
        private static string GetSettingPath()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string path = Path.GetDirectoryName(assembly.Location);
            string exeConfig = assembly.Location + ".config";
            if (!File.Exists(exeConfig))
            {
                throw new SettingsNotFoundException();
            }
            string settingsPath = ConfigurationSettings.AppSettings[SettingsFolder];
            if (string.IsNullOrEmpty(settingsPath))
            {
                throw new SettingsIncorrectException(SettingsFolder);
            }
            string settingsFile = Path.Combine(Path.Combine(path, settingsPath), "ServiceSettings.xml");
            if (!File.Exists(settingsFile))
            {
                return string.Empty;
            }
            return Path.Combine(path, settingsPath);
        }

        /// <summary>
        /// Deletes this run's temp folder recursively and swallows every error, so cleanup can
        /// never change the exit code already computed.
        /// </summary>
        private static void CleanTempPath()
        {
            try
            {
                if (Directory.Exists(Singleton<ServiceSettingsEngine>.Instance.Settings.TempDirectory))
                {
                    Directory.Delete(Singleton<ServiceSettingsEngine>.Instance.Settings.TempDirectory, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A rooted TempFolder setting is used as is; otherwise the base is the settings folder
        /// plus "Temp". The first unused numbered subfolder is then created: if Temp\0 and Temp\1
        /// exist, this run gets Temp\2, so separate runs do not share a folder.
        /// </summary>
        private static string GetTempFolder()
        {
            string tempPath = ConfigurationSettings.AppSettings[TempFolder];
            if (!Path.IsPathRooted(tempPath))
            {
                string path = GetSettingsPathFromConfig();
                tempPath = Path.Combine(path, TempFolderName);
            }

            int i = 0;
            while (Directory.Exists(tempPath + @"\" + i))
            {
                i++;
            }
            tempPath = tempPath + @"\" + i;
            Directory.CreateDirectory(tempPath);
            return tempPath;
        }

        private static string GetAppVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString(4);
        }

        /// <summary>
        /// Used when no ServiceSettings.xml exists: settings get no location, an empty Account, and
        /// both status reports turned off.
        /// </summary>
        private static void SetupDefaults()
        {
            Singleton<ServiceSettingsEngine>.Instance.UseDefault = true;
            Singleton<ServiceSettingsEngine>.Instance.SettingsLocation = null;

            Singleton<ServiceSettingsEngine>.Instance.CreateDefault();
            Singleton<ServiceSettingsEngine>.Instance.Settings.Account = new Account();
            Singleton<ServiceSettingsEngine>.Instance.Settings.SendBackupStatusReport = false;
            Singleton<ServiceSettingsEngine>.Instance.Settings.SendRestoreStatusReport = false;
        }
        [STAThread]
        private static int Main(string[] args)
        {
            int _return;
            ConsoleTracing tracer = new ConsoleTracing();
            ICommandResult result = null;
            try
            {
                tracer.Write();
                Singleton<ServiceSettingsEngine>.Instance.IsReadOnly = true;
                // Starting the counter here makes the first Trace measure only the settings load.
                tracer.StartCounting();
                string settingsPath = GetSettingPath();
                // No settings file: fall back to defaults and take the computer name from this
                // machine.
                if (string.IsNullOrEmpty(settingsPath))
                {
                    SetupDefaults();
                    Singleton<ServiceSettingsEngine>.Instance.Settings.SetComputerName(Environment.MachineName);
                }
                else
                {
                    // The engine is given a delegate yielding GetSettingPath as a Function<string>
                    // rather than a fixed path, and Load runs with it in place.
                    Singleton<ServiceSettingsEngine>.Instance.SettingsLocation = delegate
                    {
                        return new Function<string>(GetSettingPath);
                    };
                    Singleton<ServiceSettingsEngine>.Instance.Load();
                }
                tracer.Trace("Settings load completed in: ");
                // Uses the config-based settings folder even when defaults were chosen because
                // ServiceSettings.xml was missing.
                FilePathProvider.Init(GetSettingsPathFromConfig());
                tracer.Trace("FilePathProvider initialized in: ");
                // Needs the loaded settings' Diagnostics section, so it must follow the settings
                // step above.
                DiagnosticsService.ForceCreateDiagnosticsService(Singleton<ServiceSettingsEngine>.Instance.Settings.Diagnostics);
                tracer.Trace("DiagnosticsService initialized in: ");
                BCRequestParser parser = new BCRequestParser(args);
                tracer.Trace("Parser initialized in: ");
                // Help skips communication setup and login, so it needs no credentials or server.
                if (parser.Task != TaskType.Help)
                {
                    string serviceRef = BCHelper.GetServiceReference(parser.Server);
                    CommunicationService.InitCommunicationService(parser.Login, parser.Password,
                                                                  Singleton<ServiceSettingsEngine>
                                                                      .Instance.Settings.ServiceTimeOut,
                                                                  serviceRef,
                                                                  Singleton<ServiceSettingsEngine>
                                                                      .Instance.Settings.TrackLogsFolder,
                                                                  Singleton<ServiceSettingsEngine>
                                                                      .Instance.Settings.TrackServerResponse);
                    tracer.Trace("Communication Service initialized in: ");
                    // Credentials and encryption key from the command line replace whatever the
                    // Account held after loading.
                    Singleton<ServiceSettingsEngine>.Instance.Settings.Account.UserName = parser.Login;
                    Singleton<ServiceSettingsEngine>.Instance.Settings.Account.Password = parser.Password;
                    Singleton<ServiceSettingsEngine>.Instance.Settings.Account.SecretKey = parser.EncryptionKey;
                    // A fresh numbered temp folder is stored in both temp properties;
                    // CleanTempPath later deletes it.
                    Singleton<ServiceSettingsEngine>.Instance.Settings.TempDirectory = GetTempFolder();
                    Singleton<ServiceSettingsEngine>.Instance.Settings.TempDirectoryPath =
                        Singleton<ServiceSettingsEngine>.Instance.Settings.TempDirectory;
                    Singleton<ServiceSettingsEngine>.Instance.Settings.webref =
                        BCHelper.GetServiceReference(parser.Server);
                    EMailService.InitService(Singleton<ServiceSettingsEngine>.Instance.Settings.Language,
                                             Singleton<ServiceSettingsEngine>.Instance.Settings.ServiceTimeOut,
                                             parser.Login, parser.Password, serviceRef);
                    tracer.Trace("Service Settings initialized in: ");
                    LoginCommand loginCommand = new LoginCommand();
                    LoginParameters lp = parser.GetSpecialLoginParams();
                    loginCommand.SetCommandParameters(lp);
                    tracer.Trace("Task initialized in: ");
                    result = loginCommand.Execute();
                    tracer.Trace("Login completed in: ");
                    // The task runs only after a successful login and for a known task; otherwise
                    // the login result itself is reported.
                    if (result.IsSuccessful() && parser.Task != TaskType.Unknown)
                    {
                        result = RunCommand(parser);
                        tracer.Trace("Task completed in: ");
                    }
                }
                else
                {
                    HelpCommand helpCommand = new HelpCommand();
                    HelpParameters hp = new HelpParameters(GetAppVersion());
                    helpCommand.SetCommandParameters(hp);
                    result = helpCommand.Execute();
                    tracer.Trace("Help completed in: ");
                }
            }
            catch (UriFormatException wfe)
            {
                // A UriFormatException becomes the result without a critical diagnostic report,
                // unlike all other exceptions below.
                result = new CommandResult(wfe);
            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Critical, new object[0], ex);
                result = new CommandResult(ex);
            }
            finally
            {
                // Every path, including both catch blocks, ends here so the result always becomes
                // the exit code.
                _return = ProcessCommandRun(result);
                tracer.Trace("Result processed in: ");
            }
            // Cleanup runs after the exit code is fixed and does not affect it.
            CleanTempPath();
            DiagnosticsService.GetDiagnosticsService().Exit();
            tracer.Trace("Cleanup completed in: ");
            return _return;
        }
    }

    /// <summary>
    /// Prints step timings only when BA_TRACE is non-empty; each Trace shows milliseconds since the
    /// previous trace and since construction, e.g. ticks 1500, previous 1200 and start 1000 print
    /// "300/500ms".
    /// </summary>
    internal class ConsoleTracing
    {
        private bool isTraceOn;
        private int currTicks;
        private int appStart;
        private int previousOperationEndTicks;

        public ConsoleTracing()
        {
            isTraceOn = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BA_TRACE"));
            appStart = Environment.TickCount;
        }

        public void Trace(string text)
        {
            if (isTraceOn)
            {
                currTicks = Environment.TickCount;
                Console.WriteLine(text + (currTicks - previousOperationEndTicks) + "/" + (currTicks - appStart) + "ms");
                previousOperationEndTicks = currTicks;
            }
        }

        /// <summary>
        /// Without this call previousOperationEndTicks stays 0 and the first delta would be the raw
        /// tick count.
        /// </summary>
        public void StartCounting()
        {
            previousOperationEndTicks = Environment.TickCount;
        }

        public void Write()
        {
            if (isTraceOn)
                Console.WriteLine("app started");
        }
    }
}
