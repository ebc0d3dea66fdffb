/*
 * A single static DiagnosticsService appends lines with the local time, level, arguments and
 * exception to a log file. Nothing is written until ForceCreateDiagnosticsService sets the file,
 * and Exit turns logging off again.
 */
using System;
using System.IO;
using BackupAgent.Utils.IO;

namespace BackupAgent.Diagnostics.Interfaces
{
    public enum DiagnosticLevel
    {
        Critical
    }

    public class DiagnosticsService
    {
        private static DiagnosticsService service = new DiagnosticsService();
        private string logFile;

        public static void ForceCreateDiagnosticsService(string logFileName)
        {
            service.logFile = FilePathProvider.GetFilePath(logFileName);
        }

        public static DiagnosticsService GetDiagnosticsService()
        {
            return service;
        }

        public void ReportDiagnosticInformation(DiagnosticLevel level, object[] args, Exception e)
        {
            if (logFile != null)
            {
                File.AppendAllText(logFile, DateTime.Now + " " + level + " " + string.Join(" ", args) + " " + e + Environment.NewLine);
            }
        }

        public void Exit()
        {
            logFile = null;
        }
    }
}
