/*
 * Appends timestamped debug lines to a log file under the current user's roaming application-data
 * folder, and sends crash reports as HTTP POSTs to the account server. Both methods swallow their
 * own exceptions, so a logging failure never reaches the caller.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace MelneTo
{
    class Logging
    {
        const string NAME_FILE_CRASHLOG = "Crash.log";
        const string NAME_FILE_DEBUGLOG = "Debug.log";
        static string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static string PATH_LOGS_DEBUG = System.IO.Path.Combine(appDataPath, "GalriRio", "Log.txt");
        /// <summary>
        /// Serializes appends from concurrent callers in this process so lines do not interleave in
        /// the file.
        /// </summary>
        static readonly object debugLock = new object();
        static string PATH_LOGS_CRASH = System.IO.Path.Combine(appDataPath, "GalriRio", "Crash.txt");

        public enum VariationBug
        {
            Info = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// Builds a plain-text report from the arguments plus the assembly name, version and key
        /// id, and posts it synchronously. .Result blocks the calling thread until the server
        /// answers or the request fails, and any failure is discarded.
        /// </summary>
        public static void Crash(string method, string description = "", string stackTrace = "", object sender = null, string targetSite = "", int hresult = 0, string source = "")
        {
            try
            {
                // Placeholders follow array position, not print order: VERSION joins {0}, the
                // assembly name, with {9}, the version, and USER is {10}, the key id.
                var text = string.Format(
                    "USER: {10}\nVERSION: {0}.{9}\nDATE: {1}\nRESULT: {7}\nOBJECT: {5}\nEVENT: {2}\nDESCRIPTION: {3}\nSTACK: {4}\nMODULES: {6}\nSOURCE: {8}\n============================\n",
                    new object[]{
                    Assembly.GetExecutingAssembly().GetName().Name,             //0 - Application VERSION
                    DateTime.Now.ToString("dd-MM-yy HH:mm:ss"),  //1 - Date
                    method,                                   //2 - Event
                    description,                                 //3 - Exception message or Description
                    stackTrace,           //4 - Stack trace
                    sender,                                 //5 - Crashed object
                    targetSite,                             //6 - Module
                    hresult,                            //7 - Result
                    source,
                    AppSettings.Version,
                    AppSettings.KeyId
            });
                using (var httpClient = new HttpClient())
                {
                    // The report text goes as the raw UTF-8 request body under a form-urlencoded
                    // content type.
                    var content = new StringContent(text, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                    var response = httpClient.PostAsync(AppSettings.SERVER_ACCOUNT + "api_tracking_crash.php", content).Result;
                    _ = response.IsSuccessStatusCode;
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends one line to the debug log; like Crash, it never throws.
        /// </summary>
        public static void Debug(string nameObject, string message, VariationBug varBug, params string[] additionalArgsName)
        {
            try
            {
                // Debug("DLC", "x", Info, "a", "b") gives "<timestamp> [Info] DLC: x (a, b)"; the
                // level prints by its enum name.
                var line = string.Format("{0} [{1}] {2}: {3}", DateTime.Now.ToString("dd-MM-yy HH:mm:ss"), varBug, nameObject, message);
                if (additionalArgsName != null && additionalArgsName.Length > 0)
                {
                    line += " (" + string.Join(", ", additionalArgsName) + ")";
                }
                lock (debugLock)
                {
                    // Creating the folder on every call lets the first write succeed on a fresh
                    // profile; once the folder exists this does nothing.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PATH_LOGS_DEBUG));
                    System.IO.File.AppendAllText(PATH_LOGS_DEBUG, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
