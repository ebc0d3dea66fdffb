/*
 * CommunicationService holds one HttpClient with Basic credentials and a base address, and every
 * server call goes through its blocking Send. InitCommunicationService must run first, otherwise
 * client is null. When tracking is on, each call's method, path and status code is appended to
 * ServerResponses.log. EMailService only stores the values it is given.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using BackupAgent.Utils.IO;

namespace BackupAgent.Service.Communication
{
    public static class CommunicationService
    {
        private static HttpClient client;
        private static string trackLog;

        public static void InitCommunicationService(string login, string password, int timeOut, string serviceRef, string trackLogsFolder, bool trackServerResponse)
        {
            client = new HttpClient();
            client.BaseAddress = new Uri(serviceRef);
            client.Timeout = TimeSpan.FromMilliseconds(timeOut);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
            trackLog = trackServerResponse ? FilePathProvider.GetFilePath(Path.Combine(trackLogsFolder, "ServerResponses.log")) : null;
        }

        public static string[] List(string folder)
        {
            // Empty entries are dropped, so an empty reply gives an empty array.
            return Encoding.UTF8.GetString(Send(HttpMethod.Get, "list/" + folder, null)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        public static byte[] Send(HttpMethod method, string path, HttpContent content)
        {
            // Segments are escaped but their slashes are restored, so files/sub/b#.txt goes out as
            // files/sub/b%23.txt and the # is not read as a fragment.
            HttpResponseMessage response = client.Send(new HttpRequestMessage(method, Uri.EscapeDataString(path).Replace("%2F", "/")) { Content = content });
            if (trackLog != null)
            {
                // The line is logged before EnsureSuccessStatusCode, so failed calls such as a 401
                // are recorded too.
                File.AppendAllText(trackLog, method + " " + path + ": " + (int)response.StatusCode + Environment.NewLine);
            }
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsByteArrayAsync().Result;
        }
    }

    public static class EMailService
    {
        public static string Language;
        public static int TimeOut;
        public static string Login;
        public static string Password;
        public static string ServiceRef;

        public static void InitService(string language, int timeOut, string login, string password, string serviceRef)
        {
            Language = language;
            TimeOut = timeOut;
            Login = login;
            Password = password;
            ServiceRef = serviceRef;
        }
    }
}
