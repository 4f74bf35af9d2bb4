/*
 * Tests HashControl's add-on lookup and its plugin checksum check, using temporary folders.
 * SetUpFolders points the shared AppSettings at a fresh Steam folder and a separate library
 * folder, so each test starts from empty folders. The tests expect the library's manifest to win,
 * the Steam folder's steamapps to be the fallback, and "0" when neither holds a manifest.
 */
using Newtonsoft.Json;
using System.IO;
using Xunit;

namespace MelneTo.Tests
{
    public class HashControlTests
    {
        /// <summary>
        /// Two depots carry a dlcappid and one does not, so exactly 304212 and 558244 are expected.
        /// </summary>
        private const string Manifest = "\"AppState\"\n{\n\t\"appid\"\t\t\"227300\"\n\t\"InstalledDepots\"\n\t{\n\t\t\"227301\"\n\t\t{\n\t\t\t\"manifest\"\t\t\"42\"\n\t\t}\n\t\t\"304212\"\n\t\t{\n\t\t\t\"manifest\"\t\t\"43\"\n\t\t\t\"dlcappid\"\t\t\"304212\"\n\t\t}\n\t\t\"558244\"\n\t\t{\n\t\t\t\"dlcappid\"\t\t\"558244\"\n\t\t}\n\t}\n}\n";

        private static (string SteamApps, string Library) SetUpFolders()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            string steamApps = Directory.CreateDirectory(Path.Combine(root, "Steam", "steamapps")).FullName;
            string library = Directory.CreateDirectory(Path.Combine(root, "Library", "steamapps")).FullName;
            AppSettings.GAME_PATH[0] = Path.Combine(root, "Steam");
            // Index 1 of the manifest folders is where these tests expect appid 227300 to be
            // looked up first.
            AppSettings.GAME_PATH_APPMANIFEST[1] = library;
            return (steamApps, library);
        }

        [Fact]
        public void AddOnList_ReadsDlcIdsOfTheGamesLibraryManifest()
        {
            var (steamApps, library) = SetUpFolders();
            File.WriteAllText(Path.Combine(library, "appmanifest_227300.acf"), Manifest);
            // A decoy with a different id in the Steam folder; reading it would give "1" and fail
            // the assertion.
            File.WriteAllText(Path.Combine(steamApps, "appmanifest_227300.acf"), "\"dlcappid\"\t\t\"1\"\n");

            string json = HashControl.CheckAppManifest(227300);

            Assert.Equal(new[] { "304212", "558244" }, JsonConvert.DeserializeObject<string[]>(json));
        }

        [Fact]
        public void AddOnList_FallsBackToTheSteamFolderElseZero()
        {
            var (steamApps, _) = SetUpFolders();
            // The library folder exists but is empty, and neither folder has a manifest yet.
            Assert.Equal("0", HashControl.CheckAppManifest(227300));

            File.WriteAllText(Path.Combine(steamApps, "appmanifest_227300.acf"), Manifest);
            Assert.Equal(new[] { "304212", "558244" }, JsonConvert.DeserializeObject<string[]>(HashControl.CheckAppManifest(227300)));
        }

        [Fact]
        public void PluginCheck_MatchesMd5IgnoringCase_FailsOnMismatchOrMissingFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "GalriRioTelemetry.dll");
            File.WriteAllText(file, "abc");

            // The upper- and lower-case forms of one digest must both match, while a different
            // digest and a missing file must both give false rather than an exception.
            Assert.True(HashControl.GetMD5HashFromFileNoAsync(file, "900150983cd24fb0d6963f7d28e17f72"));
            Assert.True(HashControl.GetMD5HashFromFileNoAsync(file, "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(HashControl.GetMD5HashFromFileNoAsync(file, "5B064F129E0E43BDE85FC346CCFC6E30"));
            Assert.False(HashControl.GetMD5HashFromFileNoAsync(file + ".missing", "900150983cd24fb0d6963f7d28e17f72"));
        }
    }
}
