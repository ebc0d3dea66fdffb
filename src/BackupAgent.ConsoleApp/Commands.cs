/*
 * Each command's Run carries out one console task against the backup server through
 * CommunicationService and returns a one-line summary. Backup uploads files to files/ followed by
 * their absolute path without the root. Restore, delete and dir ask the list endpoint for stored
 * names under each item and act on each name. When the account has a secret key, backup encrypts
 * and restore decrypts file contents with AES-GCM.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BackupAgent.Common.Command.Library;
using BackupAgent.Common.Entities.Settings;
using BackupAgent.Known.Objects.Framework;
using BackupAgent.Service.Communication;

namespace BackupAgent.ConsoleHelper.Commands
{
    public class HelpParameters : CommandParameters
    {
        public string Version;

        public HelpParameters(string version)
        {
            Version = version;
        }
    }

    public class LoginParameters : CommandParameters
    {
        public string Login;
    }

    public class HelpCommand : AbstractCommand
    {
        protected override string Run()
        {
            // If the parameters are not HelpParameters, the cast throws inside Execute and is
            // reported as a failed result.
            return "BackupAgent " + ((HelpParameters)parameters).Version + Environment.NewLine +
                   "BackupAgent [help]" + Environment.NewLine +
                   "BackupAgent [TASK] -server URL -login NAME -password PASSWORD [-key KEY] [-to FOLDER] [ITEM ...]" + Environment.NewLine +
                   "TASK: backup, restore, delete or dir";
        }
    }

    public class LoginCommand : AbstractCommand
    {
        protected override string Run()
        {
            // Send throws on a non-success status, so this message is returned only when the
            // server accepts the credentials.
            CommunicationService.Send(HttpMethod.Get, "login", null);
            return "Logged in as " + ((LoginParameters)parameters).Login + ".";
        }
    }

    public class BackupCommand : AbstractCommand
    {
        protected override string Run()
        {
            string key = Singleton<ServiceSettingsEngine>.Instance.Settings.Account.SecretKey;
            int count = 0;
            foreach (string item in parameters.Items)
            {
                // A folder expands to every file beneath it at any depth. Anything else is taken
                // as a single file path, and ReadAllBytes throws if that file is missing.
                string[] files = Directory.Exists(item) ? Directory.GetFiles(item, "*", SearchOption.AllDirectories) : new string[] { item };
                foreach (string file in files)
                {
                    string path = Path.GetFullPath(file);
                    string name = path.Substring(Path.GetPathRoot(path).Length).Replace('\\', '/');
                    byte[] data = File.ReadAllBytes(path);
                    CommunicationService.Send(HttpMethod.Put, "files/" + name, new ByteArrayContent(key == null ? data : Encrypt(data, key)));
                    count++;
                }
            }
            return count + " file(s) backed up.";
        }

        private static byte[] Encrypt(byte[] data, string key)
        {
            // Bytes 0-11 hold the nonce, 12-27 the tag and 28 onward the ciphertext, so a 5-byte
            // file is stored as 33 bytes. Each file gets a fresh random nonce.
            byte[] result = new byte[28 + data.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            // SHA-256 turns a key string of any length into the 32 bytes that AES-256 needs. The
            // 16 is the tag size in bytes.
            using (AesGcm aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
            {
                aes.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16));
            }
            return result;
        }
    }

    public class RestoreCommand : AbstractCommand
    {
        protected override string Run()
        {
            string key = Singleton<ServiceSettingsEngine>.Instance.Settings.Account.SecretKey;
            int count = 0;
            foreach (string item in parameters.Items)
            {
                foreach (string name in CommunicationService.List(item))
                {
                    byte[] data = CommunicationService.Send(HttpMethod.Get, "files/" + name, null);
                    // Decrypting before anything is written means a wrong key throws before this
                    // file's folder is created.
                    data = key == null ? data : Decrypt(data, key);
                    string path = Path.GetFullPath(Path.Combine(parameters.Folder, name));
                    // This rejects a name that resolves outside the target folder, for example
                    // through ../. The trailing separator keeps a sibling such as out2 from
                    // matching out. Files restored before the throw stay on disk.
                    if (!path.StartsWith(Path.GetFullPath(parameters.Folder + "/")))
                    {
                        throw new IOException("Invalid file name: " + name);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, data);
                    count++;
                }
            }
            return count + " file(s) restored.";
        }

        private static byte[] Decrypt(byte[] data, string key)
        {
            // This reverses Encrypt's layout. Content shorter than 28 bytes gives a negative
            // length and throws, and a wrong key or altered data fails the tag check and throws.
            byte[] result = new byte[data.Length - 28];
            using (AesGcm aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
            {
                aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), result);
            }
            return result;
        }
    }

    public class DeleteCommand : AbstractCommand
    {
        protected override string Run()
        {
            int count = 0;
            foreach (string item in parameters.Items)
            {
                foreach (string name in CommunicationService.List(item))
                {
                    CommunicationService.Send(HttpMethod.Delete, "files/" + name, null);
                    count++;
                }
            }
            return count + " file(s) deleted.";
        }
    }

    public class DirCommand : AbstractCommand
    {
        protected override string Run()
        {
            // With no item, list/ is requested with an empty folder name. Items after the first
            // are ignored.
            return string.Join(Environment.NewLine, CommunicationService.List(parameters.Items.Length > 0 ? parameters.Items[0] : ""));
        }
    }
}
