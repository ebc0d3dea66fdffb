/*
 * BCRequestParser splits the command line into a task, server, credentials, key, options and
 * items, and builds the CommandParameters that commands read. BCHelper normalises the server
 * address, and ProcessException prints an error to stderr.
 */
using System;
using System.Collections.Generic;
using BackupAgent.Common.Command.Library;
using BackupAgent.ConsoleHelper.Commands;

namespace BackupAgent.ConsoleHelper
{
    public enum TaskType
    {
        Help,
        Unknown,
        Backup,
        Restore,
        Delete,
        Dir
    }

    public class BCRequestParser
    {
        public TaskType Task;
        public string Server;
        public string Login;
        public string Password;
        public string EncryptionKey;
        private Dictionary<string, string> options = new Dictionary<string, string>();
        private List<string> items = new List<string>();

        public BCRequestParser(string[] args)
        {
            // No arguments means Help. Arguments that start with an option leave Task as Unknown.
            Task = args.Length == 0 ? TaskType.Help : TaskType.Unknown;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    // Option names ignore case and take the next argument as their value, and a
                    // repeated option keeps its last value. An option given last has no value and
                    // throws IndexOutOfRangeException.
                    options[args[i].ToLowerInvariant()] = args[++i];
                }
                else if (i > 0)
                {
                    items.Add(args[i]);
                }
                else if (!Enum.TryParse(args[0], true, out Task) || Task == TaskType.Unknown || !Enum.IsDefined(Task))
                {
                    throw new ArgumentException("Unknown task: " + args[0]);
                }
            }
            Server = options.GetValueOrDefault("-server");
            Login = options.GetValueOrDefault("-login");
            Password = options.GetValueOrDefault("-password");
            EncryptionKey = options.GetValueOrDefault("-key");
        }

        public CommandParameters GetCommandParams(TaskType task)
        {
            // The task argument is not read, so every task gets the same parameters. -to defaults
            // to the current folder.
            return new CommandParameters { Items = items.ToArray(), Folder = options.GetValueOrDefault("-to", ".") };
        }

        public LoginParameters GetSpecialLoginParams()
        {
            return new LoginParameters { Login = Login };
        }
    }

    public static class BCHelper
    {
        public static bool IsContainsData(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static string GetServiceReference(string server)
        {
            // Ending with exactly one slash makes relative paths like files/x append to the
            // address instead of replacing its last segment. A non-absolute string such as nourl
            // throws UriFormatException.
            return new Uri(server).AbsoluteUri.TrimEnd('/') + "/";
        }
    }

    public class ProcessException
    {
        public void Process(Exception e)
        {
            Console.Error.WriteLine("Error: " + e.Message);
        }
    }
}
