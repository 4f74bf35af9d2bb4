namespace MelneTo
{
    /// <summary>
    /// Settings of the running program. KeyId and the overlay settings come from the account page
    /// (Auch); the game paths from HashControl.
    /// </summary>
    public static class AppSettings
    {
        public static string Version = "14";
        // "0" means no user is signed in yet.
        public static string KeyId = "0";
        // Account page and crash reports.
        public static string SERVER_ACCOUNT = "https://api.truckdesk.example/";
        // Tracking posts and add-on lists.
        public static string SERVER_TRACKING = "https://api.tracking.example/";
        // [0] Steam root, [1] ATS plugins, [2] ETS2 plugins
        public static string[] GAME_PATH = { "", "", "" };
        // [0] ATS steamapps folder, [1] ETS2 steamapps folder
        public static string[] GAME_PATH_APPMANIFEST = { "", "" };
        public static int ATS = 0;
        public static int ETS2 = 0;
        public static string DLC_ATS = "";
        public static string DLC_ETS2 = "";
        public static bool Work = false;
        public static int overlay_disactive = 0;
        public static int overlay_size = 0;
        public static int overlay_sound = 0;
        // Timer tick, milliseconds
        public static int PostEvent = 1000;
        // Least time between two route posts, milliseconds
        public static int PostInterval = 60000;
        public static int PauseStart = 5000;
        public static int PauseEvent = 1000;
        // Unix second of the last successful tracking reply
        public static long DateSend = 0;
        // 0 start, 1 way, 2 event, 3 refus, 4 delivery
        public static string[] TYPE_TRACKING = { "start", "way", "event", "refus", "delivery" };
    }
}
