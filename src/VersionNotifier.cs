/*
 * Checks once per session whether a newer add-in version is available, and logs version details.
 * HasRevlinkUpgrade first reads a version from the first line of a local file; only if that gives
 * nothing does it fetch the version text from a server with caching turned off. Both sources go
 * through ParseVersionString, which logs bad text and returns null. The version found is compared
 * with the executing assembly's version. Static flags keep state across calls, so each check does
 * its work only on the first call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Autodesk.Revit.UI;

namespace RevLink
{
    public static class VersionNotifier
    {
        /// <summary>
        /// Set once the first upgrade check finishes; every later call returns false without
        /// checking, even if the first call found an upgrade.
        /// </summary>
        private static bool isRevlinkChecked;
        private static bool isRevitChecked;
        /// <summary>
        /// Holds the version from the last check, or null when neither source gave one; it stays
        /// set after the check.
        /// </summary>
        private static Version latestVersion;
        public static Version LatestVersion { get { return latestVersion; } }

        public static bool HasRevlinkUpgrade()
        {
            if (isRevlinkChecked)
                return false;

            latestVersion = null;

            Version fileNotifierVersion = GetFileNotifierVersion();
            if (fileNotifierVersion is not null)
            {
                latestVersion = fileNotifierVersion;
            }

            // The server is asked only when the file gave no usable version, and the time taken is
            // logged.
            if (latestVersion == null)
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                latestVersion = GetServerNotifierVersion();
                stopWatch.Stop();
                RevitDebug.FileLogger.Log("Checking for server notifications took: " + stopWatch.Elapsed.ToString());
            }

            if (latestVersion != null)
            {
                Version currentVersion = GetAddinVersion();
                if (latestVersion.CompareTo(currentVersion) > 0)
                {
                    isRevlinkChecked = true;
                    return true;
                }
            }
            else
                RevitDebug.FileLogger.Log("Unable to determine version info");

            isRevlinkChecked = true;
            return false;
        }

        /// <summary>
        /// Writes the exception's type, message, source and stack trace as separate log entries.
        /// </summary>
        private static void Log(Exception ex)
        {
            RevitDebug.FileLogger.Log(ex.GetType().ToString());
            RevitDebug.FileLogger.Log(ex.Message);
            RevitDebug.FileLogger.Log(ex.Source);
            RevitDebug.FileLogger.Log(ex.StackTrace);
        }

        /// <summary>
        /// Turns every parse failure into a null result plus log entries, so callers only need a
        /// null check. For example, "3" has one component and throws ArgumentException, and "2.x"
        /// throws FormatException.
        /// </summary>
        private static Version ParseVersionString(string versionText)
        {
            Version version = null;
            try
            {
                version = new Version(versionText);
            }
            catch (ArgumentException ex)
            {
                RevitDebug.FileLogger.Log("Unable to read version from file");
                Log(ex);
            }
            catch (FormatException ex)
            {
                RevitDebug.FileLogger.Log("Malformed version info from file");
                Log(ex);
            }
            catch (OverflowException ex)
            {
                RevitDebug.FileLogger.Log("Malformed version numbers from file");
                Log(ex);
            }

            return version;
        }

        public static Version GetAddinVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        private static Version GetFileNotifierVersion()
        {
            Version notifierVersion = null;
            // Only the first line is read; a missing file or an empty first line yields null.
            string notifierPath = @"C:\fakeRevLinkUpdateNotifier.txt";
            if (File.Exists(notifierPath))
            {
                string versionText = null;
                using (StreamReader reader = new StreamReader(notifierPath))
                {
                    versionText = reader.ReadLine();
                }

                if (!string.IsNullOrEmpty(versionText))
                {
                    notifierVersion = ParseVersionString(versionText);
                }
            }
            return notifierVersion;
        }

        private static Version GetServerNotifierVersion()
        {
            Version localUpdateVersion = null;

            string updateUrl = "http://downloads.vendor.example/updates/revLinkUpdateNotifier.txt";
            string versionText = string.Empty;

            WebRequest request = WebRequest.Create(updateUrl);
            // NoCacheNoStore makes each request go to the server rather than a cache; the
            // response's IsFromCache is logged to confirm this.
            System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            request.CachePolicy = noCachePolicy;

            try
            {
                // Get the updateVersion from server
                using (WebResponse response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            versionText = reader.ReadToEnd();
                            RevitDebug.FileLogger.Log(string.Format("Latest version from server: {0}. Is from cache?: {1}", versionText, response.IsFromCache));
                        }
                    }
                }

                // Parse the updateVersion
                if (!string.IsNullOrEmpty(versionText))
                    localUpdateVersion = ParseVersionString(versionText);
            }
            catch (IOException ioEx)
            {
                RevitDebug.FileLogger.Log("IO Error while reading info from server");
                Log(ioEx);
            }
            catch (WebException webEx)
            {
                RevitDebug.FileLogger.Log("Unable to contact server version info");
                Log(webEx);
            }

            return localUpdateVersion;
        }

        /// <summary>
        /// Writes the Revit version name and build, then the add-in assembly version.
        /// </summary>
        public static void LogVersions(UIApplication app)
        {
            string buildText = app.Application.VersionBuild.ToString();
            string revitVersion = app.Application.VersionName;
            RevitDebug.FileLogger.Log(string.Format("Revit version: {0} {1}", revitVersion, buildText));
            Version revLinkVersion = GetAddinVersion();
            RevitDebug.FileLogger.Log(string.Format("RevLink version: {0}", revLinkVersion.ToString()));
        }

        /// <summary>
        /// Returns true with an empty message on every call; the flag only records that a call
        /// happened.
        /// </summary>
        public static bool IsRevitVersionOk(UIApplication app, out String message)
        {
            message = string.Empty;
            if (isRevitChecked)
                return true;

            isRevitChecked = true;
            return true;
        }
    }
}
