/*
 * Finds the plugin folders of American Truck Simulator and Euro Truck Simulator 2, keeps a bundled
 * telemetry DLL in each one matching a fixed MD5, and reports each game's installed DLC ids.
 * TelemetryControl is the entry point. It puts the Steam install path into GAME_PATH[0], and
 * CheckGames then scans Steam's libraryfolders.vdf to fill GAME_PATH[1] (ATS), GAME_PATH[2] (ETS2)
 * and their steamapps folders. InstallLocationTruckersMP reads the TruckersMP registry key when
 * neither game turns up there. GetFilesTelemetry then writes or checks the DLL per game, reads DLC
 * ids through CheckAppManifest and ConvertAcfToJson, and posts them. All state passes through
 * shared AppSettings fields, so these steps depend on running in this order.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace MelneTo
{
    public static class HashControl
    {
        /// <summary>
        /// Returns true only when the file's MD5 equals expectedMD5, ignoring case. Any failure,
        /// such as a missing or locked file, yields false, and callers treat that the same as a
        /// mismatch by rewriting the file.
        /// </summary>
        public static bool GetMD5HashFromFileNoAsync(string filePath, string expectedMD5)
        {
            try
            {
                using (var md5Hash = MD5.Create())
                {
                    using (var sr = File.OpenRead(filePath))
                    {
                        byte[] data = md5Hash.ComputeHash(sr);
                        // BitConverter gives dash-separated pairs, so bytes 0x5B,0x06 become
                        // "5B-06" and then "5B06". The full 16-byte digest becomes the same
                        // 32-character hex form as the expected literal.
                        string hashString = BitConverter.ToString(data).Replace("-", "").ToUpperInvariant();

                        // Сравниваем с уже готовым словарем
                        return hashString.Equals(expectedMD5, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception)
            {
                return false; // Ошибка при чтении файла
            }
        }

        /// <summary>
        /// Handles each game whose plugin path is not blank. A missing folder is created and the
        /// DLL is written without a hash check; in an existing folder the DLL is rewritten unless
        /// its MD5 matches. It then sets the game's flag and DLC list, and posts both DLC lists
        /// even when neither path is set.
        /// </summary>
        public static void GetFilesTelemetry()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[1])) // ATS
                {
                    if (!Directory.Exists(AppSettings.GAME_PATH[1]))
                    {
                        // CreateDirectory also creates any missing parent folders, so the whole
                        // plugins path under an install is built in one call.
                        Directory.CreateDirectory(AppSettings.GAME_PATH[1]);
                        File.WriteAllBytes(Path.Combine(AppSettings.GAME_PATH[1], "GalriRioTelemetry.dll"), Properties.Resources.GalriRioTelemetry);
                        Logging.Debug("Application_Startup", "Directory 'plugins' in path ATS is not found! Create directory and write file telemetry...", Logging.VariationBug.Info);
                    }
                    else
                    {
                        Logging.Debug("Application_Startup", "Checking folder plugins", Logging.VariationBug.Info, Directory.GetFiles(AppSettings.GAME_PATH[1]));
                        // A missing DLL makes this check return false, so the same branch both
                        // writes an absent file and replaces one that differs.
                        var result = GetMD5HashFromFileNoAsync(Path.Combine(AppSettings.GAME_PATH[1], "GalriRioTelemetry.dll"), "5B064F129E0E43BDE85FC346CCFC6E30");
                        if (!result)
                        {
                            File.WriteAllBytes(Path.Combine(AppSettings.GAME_PATH[1], "GalriRioTelemetry.dll"), Properties.Resources.GalriRioTelemetry);
                            Logging.Debug("Application_Startup", "ATS: Telemetry file is NOT equal MD5! Replace telemetry file!", Logging.VariationBug.Info);
                        }
                        else
                        {
                            Logging.Debug("Application_Startup", "ATS telemetry file equal MD5", Logging.VariationBug.Info);
                        }
                    }
                    AppSettings.ATS = 1;
                    // Holds either a JSON array of DLC ids or "0" when no manifest is found. An
                    // unreadable manifest surfaces as an IOException and is handled below.
                    AppSettings.DLC_ATS = CheckAppManifest(270880);
                }
                if (!string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[2])) // ETS
                {
                    if (!Directory.Exists(AppSettings.GAME_PATH[2]))
                    {
                        Directory.CreateDirectory(AppSettings.GAME_PATH[2]);
                        File.WriteAllBytes(Path.Combine(AppSettings.GAME_PATH[2], "GalriRioTelemetry.dll"), Properties.Resources.GalriRioTelemetry);
                        Logging.Debug("Application_Startup", "Directory 'plugins' in path ETS2 is not found! Create directory and write file telemetry...", Logging.VariationBug.Info);
                    }
                    else
                    {
                        Logging.Debug("Application_Startup", "Checking folder plugins", Logging.VariationBug.Info, Directory.GetFiles(AppSettings.GAME_PATH[2]));
                        var result = GetMD5HashFromFileNoAsync(Path.Combine(AppSettings.GAME_PATH[2], "GalriRioTelemetry.dll"), "5B064F129E0E43BDE85FC346CCFC6E30");
                        if (!result)
                        {
                            File.WriteAllBytes(Path.Combine(AppSettings.GAME_PATH[2], "GalriRioTelemetry.dll"), Properties.Resources.GalriRioTelemetry);
                            Logging.Debug("Application_Startup", "ETS: Telemetry file is NOT equal MD5!! Replace telemetry file!", Logging.VariationBug.Info);
                        }
                        else
                        {
                            Logging.Debug("Application_Startup", "ETS telemetry file equal MD5", Logging.VariationBug.Info);
                        }

                    }
                    AppSettings.ETS2 = 1;
                    AppSettings.DLC_ETS2 = CheckAppManifest(227300);
                }
                Logging.Debug("DLC", "ETS: " + AppSettings.DLC_ETS2 + " , ATS: " + AppSettings.DLC_ATS, Logging.VariationBug.Info);
                // Reached only if nothing above threw: an IOException from writing a locked DLL or
                // parsing a manifest skips this post.
                PostManager.SendPostDlc(AppSettings.DLC_ETS2, AppSettings.DLC_ATS);
            }
            catch (IOException ex)
            {
                // Only IOException is caught here; other exception types propagate out of this
                // method.
                Logging.Crash("Telemetry: file is not replace", ex.ToString(), ex.TargetSite.ToString(), null, ex.TargetSite.Module.FullyQualifiedName, ex.HResult, ex.Source);
                Logging.Debug("App", "Telemetry file is not replace. File locked! Exit program...", Logging.VariationBug.Error);
            }
        }

        /// <summary>
        /// Used when the Steam scan finds neither game. It reads the install folders TruckersMP
        /// recorded under HKLM and appends the x64 plugins subfolder, so C:\Games\ETS2 becomes
        /// C:\Games\ETS2\bin\win_x64\plugins. Both entries are overwritten, and each is blanked
        /// when its value is absent.
        /// </summary>
        public static void InstallLocationTruckersMP()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TruckersMP"))
            {
                if (key != null)
                {
                    object value_ets2 = key.GetValue("InstallLocationETS2");
                    object value_ats = key.GetValue("InstallLocationATS");
                    Logging.Debug("Application_Startup", "TruckersMp Registry Check", Logging.VariationBug.Error);

                    if (value_ats != null)
                    {
                        AppSettings.GAME_PATH[1] = string.Format("{0}{1}", value_ats.ToString(), @"\bin\win_x64\plugins");
                    }
                    else
                    {
                        AppSettings.GAME_PATH[1] = string.Empty;
                    }
                    if (value_ets2 != null)
                    {
                        AppSettings.GAME_PATH[2] = string.Format("{0}{1}", value_ets2.ToString(), @"\bin\win_x64\plugins");
                    }
                    else
                    {
                        AppSettings.GAME_PATH[2] = string.Empty;
                    }
                    // Continues when at least one path was found; GetFilesTelemetry skips the
                    // blank one.
                    if (string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[1]) && string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[2]))
                    {
                        Logging.Debug("Application_Startup", "Path both game is not found", Logging.VariationBug.Error);
                    }
                    else
                    {
                        GetFilesTelemetry();
                    }
                }
                else
                {
                    Logging.Debug("Application_Startup", "TMP registry is not found!", Logging.VariationBug.Error);
                }
            }
        }

        /// <summary>
        /// Without a Steam install path nothing else runs, including the TruckersMP lookup, since
        /// that lookup is reached only through CheckGames.
        /// </summary>
        public static void TelemetryControl()
        {
            AppSettings.GAME_PATH[0] = GetSteamInstallPath();
            if (AppSettings.GAME_PATH[0] != null)
            {
                CheckGames();
            }
            else
            {
                Logging.Debug("Application_Startup", "Steam not installed", Logging.VariationBug.Error);
            }
        }

        /// <summary>
        /// Turns doubled backslashes, as escaped in VDF text, into single ones and forward slashes
        /// into backslashes, so the text D:\\SteamLibrary becomes D:\SteamLibrary.
        /// </summary>
        public static string NormalizePath(string path)
        {
            path = path.Replace(@"\\", @"\");
            path = path.Replace("/", @"\");
            return path;
        }

        /// <summary>
        /// Reads libraryfolders.vdf line by line and remembers the latest "path" value. Inside each
        /// following "apps" block it matches the ATS and ETS2 app ids and builds that library's
        /// plugins and steamapps paths. If a game is listed in more than one library, the last one
        /// wins.
        /// </summary>
        public static void CheckGames()
        {
            string libraryFoldersPath = Path.Combine(AppSettings.GAME_PATH[0], "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFoldersPath))
            {
                string[] lines = File.ReadAllLines(libraryFoldersPath);
                string libraryPath = "";
                for (var i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Contains("\"path\""))
                    {
                        // For a line like "path" "D:\\SteamLibrary", splitting on quotes yields
                        // leading whitespace, path, the separator, the value and an empty tail, so
                        // index 3 is the value.
                        string[] parts = lines[i].Split('"');
                        libraryPath = parts[3];
                    }

                    if (lines[i].Contains("\"apps\""))
                    {
                        // Skips the "apps" line. The opening-brace line then fails the regex, and
                        // the loop walks on to the first line containing a closing brace, leaving
                        // i there for the for loop's own increment.
                        i++;
                        while (i < lines.Length && !lines[i].Contains("}"))
                        {
                            // Matches two quoted numbers separated by whitespace, such as "270880"
                            // "1234567"; only the first, the app id, is used.
                            var match = System.Text.RegularExpressions.Regex.Match(lines[i], "\"(\\d+)\"\\s+\"(\\d+)\"");
                            if (match.Success)
                            {
                                string appId = match.Groups[1].Value;
                                if (appId == "270880") // ATS
                                {
                                    // With library D:\SteamLibrary this gives
                                    // D:\SteamLibrary\steamapps\common\American Truck
                                    // Simulator\bin\win_x64\plugins, and GAME_PATH_APPMANIFEST[0]
                                    // becomes D:\SteamLibrary\steamapps\ for CheckAppManifest.
                                    AppSettings.GAME_PATH[1] = NormalizePath(string.Format("{0}{1}{2}{3}", libraryPath, @"\steamapps\common\", "American Truck Simulator", @"\bin\win_x64\plugins"));
                                    AppSettings.GAME_PATH_APPMANIFEST[0] = NormalizePath(string.Format("{0}{1}", libraryPath, @"\steamapps\"));
                                    Logging.Debug("Game", "ATS: " + AppSettings.GAME_PATH[1], Logging.VariationBug.Info);
                                }
                                else if (appId == "227300") // ETS
                                {
                                    AppSettings.GAME_PATH[2] = NormalizePath(string.Format("{0}{1}{2}{3}", libraryPath, @"\steamapps\common\", "Euro Truck Simulator 2", @"\bin\win_x64\plugins"));
                                    // ETS2 uses index 1 here but index 2 in GAME_PATH;
                                    // CheckAppManifest follows the same mapping.
                                    AppSettings.GAME_PATH_APPMANIFEST[1] = NormalizePath(string.Format("{0}{1}", libraryPath, @"\steamapps\"));
                                    Logging.Debug("Game", "ETS: " + AppSettings.GAME_PATH[2], Logging.VariationBug.Info);
                                }
                            }
                            i++;
                        }
                    }
                }
                // The TruckersMP registry is tried only when neither game was found. A missing
                // libraryfolders.vdf logs and stops without reaching that step.
                if (string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[1]) && string.IsNullOrWhiteSpace(AppSettings.GAME_PATH[2]))
                {
                    Logging.Debug("Application_Startup", "Steam GamePath is not found", Logging.VariationBug.Error);
                    InstallLocationTruckersMP();
                }
                else
                {
                    GetFilesTelemetry();
                }
            }
            else
            {
                Logging.Debug("Steam", "libraryFoldersPath not read!", Logging.VariationBug.Error);
            }
        }

        /// <summary>
        /// Checks the WOW6432Node registry view first, then the native key, and returns the first
        /// InstallPath value found. Null means neither key has it.
        /// </summary>
        public static string GetSteamInstallPath()
        {
            // Пробуем открыть ветку для 64-битных систем
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Valve\Steam"))
            {
                if (key != null)
                {
                    object value = key.GetValue("InstallPath");
                    if (value != null)
                    {
                        return value.ToString();
                    }
                    else
                    {
                        Logging.Debug("Application_Startup", "InstallPath64 not found!", Logging.VariationBug.Info);
                    }
                }
                else
                {
                    Logging.Debug("Application_Startup", "Registr InstallPath64 not found!", Logging.VariationBug.Info);
                }
            }

            // Если не нашли в первой ветке, пробуем другую
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
            {
                if (key != null)
                {
                    object value = key.GetValue("InstallPath");
                    if (value != null)
                    {
                        return value.ToString();
                    }
                    else
                    {
                        Logging.Debug("Application_Startup", "InstallPath32 not found!", Logging.VariationBug.Info);
                    }
                }
                else
                {
                    Logging.Debug("Application_Startup", "Registr InstallPath32 not found!", Logging.VariationBug.Info);
                }
            }

            return null; // Возвращаем null, если путь не найден
        }

        /// <summary>
        /// Looks first in the steamapps folder of the library where CheckGames found the game, then
        /// in the Steam root's steamapps. It returns the DLC JSON from the first manifest that
        /// exists, or "0" when neither does. For 227300 with Steam at C:\Steam, the second path is
        /// C:\Steam\steamapps\appmanifest_227300.acf.
        /// </summary>
        public static string CheckAppManifest(int game_id)
        {
            string steamManifestPath = Path.Combine(Path.Combine(AppSettings.GAME_PATH[0], "steamapps"), "appmanifest_" + game_id.ToString() + ".acf");
            string manifestFolder = "";
            switch (game_id)
            {
                case 227300:
                    manifestFolder = AppSettings.GAME_PATH_APPMANIFEST[1];
                    break;
                case 270880:
                    manifestFolder = AppSettings.GAME_PATH_APPMANIFEST[0];
                    break;
            }
            // When the game's manifest folder is unset, manifestFolder stays "" and Path.Combine
            // returns just the file name, resolved against the working directory.
            string manifestPath = Path.Combine(manifestFolder, "appmanifest_" + game_id.ToString() + ".acf");
            if (File.Exists(manifestPath))
            {
                return ConvertAcfToJson(manifestPath);
            }
            else
            {
                if (File.Exists(steamManifestPath))
                {
                    return ConvertAcfToJson(steamManifestPath);
                }
                else
                {
                    Logging.Debug("DLC", "Appmanifest not found!", Logging.VariationBug.Warning);
                    return "0";
                }
            }
        }

        /// <summary>
        /// Collects the value of every line whose trimmed text starts with the quoted key dlcappid
        /// and serializes them as an indented JSON array. A file with no such lines gives "[]", and
        /// repeated ids are kept.
        /// </summary>
        private static string ConvertAcfToJson(string filePath)
        {
            try
            {
                // Проверка существования файла
                if (!File.Exists(filePath))
                {
                    // Returns the same "0" not-found marker that CheckAppManifest uses.
                    return "0";
                }

                // Чтение содержимого файла
                string[] lines = File.ReadAllLines(filePath);
                List<string> dlcList = new List<string>();

                // Обработка строк файла
                foreach (var line in lines)
                {
                    // Пропускаем пустые строки
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Разделение строки на ключ и значение
                    string trimmedLine = line.Trim();
                    if (trimmedLine.StartsWith("\"dlcappid\""))
                    {
                        // A trimmed line like "dlcappid" "12345" splits, with empty pieces
                        // dropped, into dlcappid, the whitespace run and 12345, so parts[2] is the
                        // id. Lines of any other shape are skipped.
                        string[] parts = trimmedLine.Split(new[] { '\"' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 3)
                        {
                            dlcList.Add(parts[2].Trim());
                        }
                    }
                }

                // Конвертация списка DLC в JSON
                string json = JsonConvert.SerializeObject(dlcList, Formatting.Indented);
                return json;
            }
            catch (Exception ex)
            {
                // Rethrown as an IOException, which GetFilesTelemetry catches, with the original
                // kept as its inner exception.
                throw new IOException("Ошибка при обработке файла .acf: " + ex.Message, ex);
            }
        }
    }
}
