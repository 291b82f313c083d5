/*
 * Appends timestamped lines to a log file under the user's local application data and keeps up to
 * ten rotated copies. ClearLog deletes the oldest copy, shifts each remaining file one number
 * higher, then starts a fresh current file whose first line is the command name. Log opens,
 * appends and closes the current file on every call. GetLogUrl maps a slot number to a path and
 * creates the folder first if needed.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace RevitDebug
{
    public static class FileLogger
    {
        public static void ClearLog(string commandName)
        {
            // remove the oldest file
            int maxFiles = 10;
            // With ten slots the oldest is slot 9, revLink9.log, which must go so slot 8 can move
            // into it.
            string oldest = GetLogUrl(maxFiles - 1);
            if (File.Exists(oldest))
                File.Delete(oldest);
            
            // now bump all the existing files up by one
            string prev = null;
            // Walking downward moves each file into the slot just emptied: 8 goes to 9, then 7 to
            // 8, down to 0 going to 1. Walking upward would target occupied slots. prev is set
            // even for missing files, so gaps are skipped without shifting the numbering.
            for (int i = maxFiles - 1; i >= 0; --i)
            {
                string current = GetLogUrl(i);
                if (File.Exists(current))
                {
                    if (prev != null)
                        File.Move(current, prev);
                }
                prev = current;
            }
            // Slot 0 is empty after rotation, so this line starts the new current file; -1 means
            // no truncation.
            Log(commandName, -1);
        }

        public static void Log(string logMessage, int maxLength = -1)
        {
            // A limit of -1 disables truncation; with a limit of 5, "Opening" is written as
            // "Openi". A null message with a limit throws here, outside the try.
            if ((maxLength > -1) && (logMessage.Length > maxLength))
                logMessage = logMessage.Substring(0, maxLength);

            string logPath = GetLogUrl(0);
            StreamWriter w = null;
            try
            {
                w = File.AppendText(logPath);
                if (w != null)
                {
                    w.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] : {logMessage}");
                    w.Flush();
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The log file is not writable; logging is skipped.
            }
            catch (Exception)
            {
                // rethrow the original exception only when debugging
                if (RevLinkDebug.Debug.On()) throw;
            }
            finally
            {
                if (w != null)
                    w.Close();
            }
        }

        static string GetBaseFileName()
        {
            return "revLink";
        }

        static string GetLogUrl(int fileNumber)
        {
            string logFileFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\RevLink";
            string fileType = ".log";
            string baseFileName = GetBaseFileName();
            string file = String.Empty;

            // Make sure the folder exists before logging
            if (!Directory.Exists(logFileFolder))
                Directory.CreateDirectory(logFileFolder);

            // Slot 0 has no number, giving revLink.log; slot 3 gives revLink3.log.
            if (fileNumber == 0)
                file = String.Format("{0}\\{1}{2}", logFileFolder, baseFileName, fileType);
            else
                file = String.Format("{0}\\{1}{2}{3}", logFileFolder, baseFileName, fileNumber, fileType);

            return file;
        }
    }
}
