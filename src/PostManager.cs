/*
 * Follows a delivery job in the truck game through SDK telemetry, reports it to a tracking server,
 * and drives an on-screen overlay and a browser page from the same state. Telemetry_Data runs on
 * each updated frame. It copies truck, trailer and job values into static fields, counts
 * speed-limit and damage events, buffers position jumps and collects speed samples. The SDK's job
 * start, cancel and delivery events post typed requests 0, 3 and 4. A timer started by PMStart
 * adds a route sample and may post request 1 on every tenth tick, and refreshes the overlay on the
 * third, sixth and ninth. Each successful server reply in SendPostRequest overwrites the js_
 * fields that BackSync displays, and PMStart must run before anything calls PauseTimerAsync.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCSSdkClient;
using SCSSdkClient.Object;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Application = System.Windows.Application;

namespace MelneTo
{
    /// <summary>
    /// Keeps nearly all job state in static fields, so every instance and the static helpers share
    /// one set of counters. The instance itself owns the SDK client, the timer, the speed-sample
    /// list and the overlay.
    /// </summary>
    public class PostManager : System.Windows.Window
    {
        /// <summary>
        /// Created and subscribed in the constructor, and disposed in MainWindow_Closing.
        /// </summary>
        public SCSSdkTelemetry Telemetry;
        #region Define
        /// <summary>
        /// A single shared client is used for every tracking post and for the static DLC post.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Odometer reading at the last type 1 or 4 request, or 0 before the first one of a job.
        /// PostEvent compares it with Mileage to drop samples taken while the truck has not moved.
        /// </summary>
        private static float Odometr = 0;
        /// <summary>
        /// Distance driven since the previous type 1 or 4 request, computed in CreateParameters.
        /// </summary>
        private static float xMileage;
        /// <summary>
        /// Speed-limit violations in this job. Counting stops once the value reaches 3, because the
        /// check in Telemetry_Data requires it to be below 3.
        /// </summary>
        private static int ErrCurSpeed = 0;
        /// <summary>
        /// Run of consecutive updated frames above the limit. A run of 13 becomes one violation in
        /// ErrCurSpeed, and any frame at or below the limit resets the run.
        /// </summary>
        private static int _ErrCurSpeed = 0;
        /// <summary>
        /// Sent with the start request and set back to 0 after a start reply, a cancel or a
        /// delivery.
        /// </summary>
        private static int ErrCargoDuplicate = 0;
        /// <summary>
        /// Reported as ErrT in type 1 and as ErrTeleport in type 4, and set back to 0 on start,
        /// cancel and delivery.
        /// </summary>
        private static int ErrTeleport = 0;
        /// <summary>
        /// Counts failed sends in SendPostRequest. It returns to 0 after each successful parsed
        /// reply and on start, and it is reported in types 1 and 4.
        /// </summary>
        private static int ErrSend = 0;
        /// <summary>
        /// Remaining navigation distance. BackSync divides it by 1000 to compare it with the
        /// planned distance in km.
        /// </summary>
        private static float NavigationDist = 0;
        private static long ForecastInOffline = 0;
        /// <summary>
        /// Latches once per job when the route nears its end, so the near-finish sound plays only
        /// once. It is cleared on start.
        /// </summary>
        private static bool NotiEnd = false;
        /// <summary>
        /// Armed by a successful start reply. The first frame with the trailer attached and cargo
        /// loaded clears it and plays the start sound.
        /// </summary>
        private static bool NotiAttach = false;
        /// <summary>
        /// Backing field for TrailerDamageWheel. It is reset directly because the property setter
        /// only lets the value grow.
        /// </summary>
        private static float _TrailerDamageWheel = 0f;
        /// <summary>
        /// Last result of CalculateAvgSpeed, which is also written into the route sample as "A".
        /// </summary>
        public static double AvgSpeed = 0;
        /// <summary>
        /// Attached flag of trailer 0, refreshed each updated frame.
        /// </summary>
        private static bool Attached;
        private static string TrailerId;
        private static string TrailerPlate;
        private static string TruckPlate;
        private static string TrailerPlateCountry;
        private static string TruckPlateCountry;
        private static string VersTelem;
        private static string VersDll;
        private static string VersGame;
        /// <summary>
        /// Backing field for Mileage. The value 0 means no reading has been taken yet, so the first
        /// reading only sets the baseline.
        /// </summary>
        private static float _mileage;
        /// <summary>
        /// Backing field for Damage. Resetting it directly is the only way to lower it.
        /// </summary>
        private static float _damage;
        /// <summary>
        /// Last fuel amount seen. The FuelRate setter compares new readings against it.
        /// </summary>
        private static float _fuelRate;
        private static float _curSpeed;
        private static float _maxSpeed;
        //--------JS------
        private static float js_startOdometr = 0f;
        /// <summary>
        /// Distance driven without a loaded trailer, as reported by the server's attOdometr value.
        /// </summary>
        private static float js_Mileage_att = 0f;
        /// <summary>
        /// Whole-percent damage shown on the overlay and page. It is set from the Damage setter and
        /// overwritten by server replies.
        /// </summary>
        private static int js_Damage = 0;
        private static int js_ErrCurSpeed = 0;
        /// <summary>
        /// Local distance driven with no attached loaded trailer since the last successful reply.
        /// It is sent as attM in type 1 and zeroed after each parsed success reply.
        /// </summary>
        public static float Mileage_att;
        /// <summary>
        /// Fuel used during the job, built up from drops in the fuel amount. A server reply may
        /// replace it.
        /// </summary>
        private static float FuelFull = 0f;
        private static int FuelCorrectApi = 0;
        private static bool SdkActive = false;
        /// <summary>
        /// The SDK's OnJob flag. PostEvent records samples only while it is set.
        /// </summary>
        private static bool js_OnJob = false;
        /// <summary>
        /// onOverlay says whether the overlay is visible now. runOverlay says whether Run has
        /// already been called once.
        /// </summary>
        private static bool onOverlay = false;
        private static bool runOverlay = false;
        /// <summary>
        /// Convoy and contract lengths and damage rules taken from the start reply; only the convoy
        /// values are refreshed by type 1 replies. A length of 0 hides that line in BackSync.
        /// </summary>
        private static int js_Conv_long = 0;
        private static int js_Conv_id = 0;
        private static int js_ContrVTC_damag = 0;
        private static int js_ContrVTC_long = 0;
        private static int js_Contr_damag = 0;
        private static int js_Contr_long = 0;
        private static bool CargoLoaded = false;
        /// <summary>
        /// Created in PMStart with an interval of AppSettings.PostEvent ms. It stays null until
        /// then.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Tick counter that cycles from 1 to 10 in TimerElapsed.
        /// </summary>
        private int _secondCounter;
        /// <summary>
        /// Route samples keyed by Unix second, so two samples in the same second overwrite each
        /// other. The buffer is drained by types 1 and 4, cleared on start, and dropped when the
        /// truck has not moved.
        /// </summary>
        private static Dictionary<long, Dictionary<string, object>> _data;
        /// <summary>
        /// Position jumps keyed by Unix second. Telemetry_Data writes to it and CreateParameters
        /// drains it, both inside a lock on the dictionary.
        /// </summary>
        private static Dictionary<long, Dictionary<string, object>> _data_teleport;
        /// <summary>
        /// Speed samples, one per updated frame, averaged and emptied by CalculateAvgSpeed.
        /// </summary>
        private List<double> _avg_speed;
        /// <summary>
        /// Truck heading in whole degrees, computed in Telemetry_Data.
        /// </summary>
        private static float Heading;
        #endregion

        /// <summary>
        /// Holds the truck odometer reading.
        /// </summary>
        public static float Mileage
        {
            get { return _mileage; }
            set
            {
                // Growth in the odometer is added to Mileage_att only while tracking is on and the
                // trailer is detached or the cargo is not loaded. Example: 1000 to 1002.5 while
                // detached adds 2.5. A first reading after 0, or a reading that drops or stays the
                // same, adds nothing.
                if (_mileage != 0 && _mileage < value)
                {
                    if (!Attached || !CargoLoaded)
                    {
                        if (AppSettings.Work)
                        {
                            float diff = value - _mileage;
                            Mileage_att += diff;
                        }
                    }
                }
                _mileage = value;
            }
        }
        /// <summary>
        /// Holds cargo damage in whole percent, and the value can only rise.
        /// </summary>
        public static float Damage
        {
            get { return _damage; }
            set
            {
                // A lower or equal value is ignored, so a reset must write _damage directly. A
                // rise also updates js_Damage, truncated to an int.
                if (value > _damage)
                {
                    _damage = value;
                    js_Damage = (int)_damage;
                }
            }
        }
        /// <summary>
        /// Holds the fuel amount, despite the name.
        /// </summary>
        public static float FuelRate
        {
            get { return _fuelRate; }
            set
            {
                // Only a drop counts as fuel used. Example: 300 to 298.4 adds 1.6 to FuelFull,
                // while a refuel from 200 to 400 adds nothing.
                if (_fuelRate > value)
                {
                    FuelFull = FuelFull + (_fuelRate - value);
                }
                _fuelRate = value;
            }
        }
        public static float CurSpeed
        {
            get { return _curSpeed; }
            set
            {
                // Negative speeds are clamped to 0, so averages and limit checks never see
                // negative values.
                if (value <= 0) { _curSpeed = 0; }
                else { _curSpeed = value; }
            }
        }
        public static float MaxSpeed
        {
            get { return _maxSpeed; }
            set
            {
                // Keeps the highest speed since PostEvent last zeroed _maxSpeed, so each route
                // sample carries the peak of its own interval.
                if (value > _maxSpeed)
                {
                    _maxSpeed = value;
                }
            }
        }
        public static float TrailerDamageWheel
        {
            get { return _TrailerDamageWheel; }
            set
            {
                // Wheel damage can only grow. At delivery, any value above 0 sends NotDamageError
                // as 0.
                if (value > _TrailerDamageWheel)
                {
                    _TrailerDamageWheel = value;
                }
            }
        }
        private static string BrandTruck;
        public static string inGame;
        public static double CoordinateY;
        public static double CoordinateX;
        public static string CurrentTruckName;
        public static string TIDCurrentCargo;
        public static string ForkliftType;
        public static string CitySourceId; // Коды городов начальной и конечной точки маршрута   
        public static string CityDestinationId; // Коды городов начальной и конечной точки маршрута   
        public static string CompanySourceId; // Компании, в которой взят и в которой доставлен груз
        public static string CompanyDestinationId; // Компании, в которой взят и в которой доставлен груз
        public static string CargoName; // Название груза
        public static float MassCargo; // Масса груза
        public static bool IsSpecialCargo; // Опасный или оверсайс груз
        public static string CompanySource; // Компании, в которой взят и в которой доставлен груз (Название)
        public static string CompanyDestination; // Компании, в которой взят и в которой доставлен груз (Название)
        public static string CitySource; // Коды городов начальной и конечной точки маршрута (Название)
        public static string CityDestination; // Коды городов начальной и конечной точки маршрута (Название)
        public static float CurrentBaseDistance; // Расстояние всего маршрута
        public static float EarnedMoney; // Оплата
        public static float Exp; // Опыт
        public static long GameTime; // Время игровое
        /// <summary>
        /// MD5 of the concatenated job identifiers, recomputed by types 0, 1 and 2 and by
        /// PostEvent. Types 3 and 4 send the last computed value.
        /// </summary>
        public static string Hash;

        private GraphicsOverlay _graphicsOverlay;
        /// <summary>
        /// Creates the buffers and the SDK client and subscribes the four handlers. The buffers are
        /// static, so a second instance would replace them. The timer does not start until PMStart
        /// runs.
        /// </summary>
        public PostManager(GraphicsOverlay graphicsOverlay)
        {
            _graphicsOverlay = graphicsOverlay;
            _data = new Dictionary<long, Dictionary<string, object>>();
            _data_teleport = new Dictionary<long, Dictionary<string, object>>();
            _avg_speed = new List<double>();
            Telemetry = new SCSSdkTelemetry();
            Telemetry.Data += Telemetry_Data;
            Telemetry.JobStarted += TelemetryOnJobStarted;
            Telemetry.JobCancelled += TelemetryJobCancelled;
            Telemetry.JobDelivered += TelemetryJobDelivered;
            Logging.Debug("Telemetry", "Telemetry start", Logging.VariationBug.Info);
        }
        /// <summary>
        /// An async void handler, so the SDK does not wait for it. An await here holds only this
        /// call, while later frames run in their own calls. Any exception is caught and logged
        /// below.
        /// </summary>
        private async void Telemetry_Data(SCSTelemetry data, bool updated)
        {
            // Frames without new data are skipped entirely.
            if (!updated) return;

            try
            {
                SdkActive = data.SdkActive;
                CargoLoaded = data.JobValues.CargoLoaded;
                inGame = data.Game.ToString();

                // The overlay shows only when the game is known, the SDK is active, the game is
                // not paused, the overlay is not disabled and a key is set. Otherwise it is
                // hidden.
                if (inGame != "Unknown" && SdkActive && !data.Paused && AppSettings.overlay_disactive == 0 && AppSettings.KeyId != "0")
                {
                    // Run is called on the first showing only. Later showings call Show. Both set
                    // the width to 36 or 46 depending on overlay_size.
                    if (!runOverlay)
                    {
                        runOverlay = true;
                        _graphicsOverlay.Run();

                        onOverlay = true;
                        int widthWindow = AppSettings.overlay_size == 0 ? 36 : 46;
                        _graphicsOverlay.UpdateWindowWidth(widthWindow);
                    }
                    else
                    {
                        if (!onOverlay)
                        {
                            onOverlay = true;
                            _graphicsOverlay.Show();
                            int widthWindow = AppSettings.overlay_size == 0 ? 36 : 46;
                            _graphicsOverlay.UpdateWindowWidth(widthWindow);
                        }
                    }
                }
                else
                {
                    if (onOverlay)
                    {
                        onOverlay = false;
                        _graphicsOverlay.Hide();
                    }
                }

                ForkliftType = data.JobValues.Market.ToString();
                js_OnJob = data.SpecialEventsValues.OnJob;

                CurSpeed = data.TruckValues.CurrentValues.DashboardValues.Speed.Kph;
                // The speed limit is 107 in the game whose name is "Ats" and 95 in any other game.
                int speedLimit = 107; if (inGame != "Ats") { speedLimit = 95; }
                // Violations count only while tracking is on, fewer than 3 have been recorded, and
                // the job is not an external contract or external market job.
                if (ErrCurSpeed < 3 && CurSpeed > speedLimit && AppSettings.Work && ForkliftType != "external_contracts" && ForkliftType != "external_market")
                {
                    _ErrCurSpeed++;
                    // Example: 13 frames in a row above the limit make one violation and restart
                    // the run. A single frame at or below the limit sends the run back to 0
                    // through the else branch.
                    if (_ErrCurSpeed >= 13)
                    {
                        _ErrCurSpeed = 0;
                        ErrCurSpeed++;
                        js_ErrCurSpeed = ErrCurSpeed;
                        // The first two violations play the warning sound and the third plays the
                        // end sound. After the third, the guard above stops any further counting.
                        if (ErrCurSpeed != 3)
                        {
                            if (AppSettings.overlay_sound == 0)
                            {
                                SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_speedlimitt);
                                player.Play();
                                player.Dispose();
                            }
                        }
                        else
                        {
                            if (AppSettings.overlay_sound == 0)
                            {
                                SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_speedlimitt_end);
                                player.Play();
                                player.Dispose();
                            }
                        }
                        // The timer is paused first, then a type 2 event with the new count is
                        // posted.
                        await PauseTimerAsync();
                        await TrackingSendRequest(2);
                    }
                }
                else
                {
                    _ErrCurSpeed = 0;
                }
                // Jump detection compares this frame's X/Z with the previous frame's stored
                // coordinates. A stored 0 on either axis, such as on the first frame, skips the
                // check. A move above 200 units is recorded, so going from (100,100) to (300,100)
                // is exactly 200 and is not.
                if (CoordinateY != 0 && CoordinateX != 0 && AppSettings.Work)
                {
                    double difX = Math.Abs(data.TruckValues.CurrentValues.PositionValue.Position.X - CoordinateX);
                    double difY = Math.Abs(data.TruckValues.CurrentValues.PositionValue.Position.Z - CoordinateY);
                    double distance = Math.Sqrt(difX * difX + difY * difY);
                    if (distance > 200)
                    {

                        long unixTickStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        // The timer thread serializes and empties this buffer, so both sides lock it.
                        lock (_data_teleport)
                        {
                            _data_teleport[unixTickStart] = new Dictionary<string, object>
                            {
                                { "X1", (int)CoordinateX },
                                { "Y1", (int)CoordinateY },
                                { "X2", (int)data.TruckValues.CurrentValues.PositionValue.Position.X },
                                { "Y2", (int)data.TruckValues.CurrentValues.PositionValue.Position.Z }
                            };
                        }
                    }
                }
                // CoordinateY holds the position's Z axis, truncated to an int, because the sample
                // fields use X and Z as the map plane.
                CoordinateY = (int)data.TruckValues.CurrentValues.PositionValue.Position.Z;
                CoordinateX = (int)data.TruckValues.CurrentValues.PositionValue.Position.X;
                // Converts the SDK's heading fraction to degrees. Example: 0.25 gives (90 + 360) %
                // 360 = 90, then 360 - 90 = 270. A heading of 0 gives 360.
                Heading = (float)Math.Round(360.0f - (data.TruckValues.CurrentValues.PositionValue.Orientation.Heading * 360.0f + 360.0f) % 360.0f);
                CurrentTruckName = data.TruckValues.ConstantsValues.Id;
                BrandTruck = data.TruckValues.ConstantsValues.Brand;
                TIDCurrentCargo = data.JobValues.CargoValues.Id;
                // The Mileage setter reads Attached and CargoLoaded. CargoLoaded already holds
                // this frame's value, but Attached still holds the previous frame's, because it is
                // assigned on the next line.
                Mileage = data.TruckValues.CurrentValues.DashboardValues.Odometer;
                Attached = data.TrailerValues[0].Attached;
                // Cargo damage fraction as a floored percent. Example: 0.127 becomes 12.
                float dam = (float)Math.Floor(data.TrailerValues[0].DamageValues.Cargo * 100);
                // Each rise in whole-percent damage triggers a paused timer and a type 2 post.
                if (dam > Damage)
                {
                    Damage = dam;
                    await PauseTimerAsync();
                    await TrackingSendRequest(2);
                }
                // The FuelRate setter adds any drop in the fuel amount to FuelFull.
                FuelRate = data.TruckValues.CurrentValues.DashboardValues.FuelValue.Amount;
                // The MaxSpeed setter keeps only a new peak.
                MaxSpeed = CurSpeed;
                CitySourceId = data.JobValues.CitySourceId;
                CityDestinationId = data.JobValues.CityDestinationId;
                CompanySourceId = data.JobValues.CompanySourceId;
                CompanyDestinationId = data.JobValues.CompanyDestinationId;
                CargoName = data.JobValues.CargoValues.Name;
                MassCargo = data.JobValues.CargoValues.Mass;
                IsSpecialCargo = data.JobValues.SpecialJob;

                CompanySource = data.JobValues.CompanySource;
                CompanyDestination = data.JobValues.CompanyDestination;
                CitySource = data.JobValues.CitySource;
                CityDestination = data.JobValues.CityDestination;

                CurrentBaseDistance = (float)data.JobValues.PlannedDistanceKm;
                // Revenue and experience come from the SDK's last delivered-job values and are
                // sent with the type 4 request.
                EarnedMoney = data.GamePlay.JobDelivered.Revenue;
                Exp = data.GamePlay.JobDelivered.EarnedXp;
                NavigationDist = data.NavigationValues.NavigationDistance;
                TrailerPlate = data.TrailerValues[0].LicensePlate;
                TrailerPlateCountry = data.TrailerValues[0].LicensePlateCountryId;
                TruckPlate = data.TruckValues.ConstantsValues.LicensePlate;
                TruckPlateCountry = data.TruckValues.ConstantsValues.LicensePlateCountryId;
                TrailerDamageWheel = data.TrailerValues[0].DamageValues.Wheels;
                TrailerId = data.TrailerValues[0].Id;
                ForecastInOffline = data.MultiplayerTimeOffset;
                VersTelem = data.TelemetryVersion.Major + "." + data.TelemetryVersion.Minor;
                VersDll = data.DllVersion.ToString();
                VersGame = data.GameVersion.Major + "." + data.GameVersion.Minor;

                // One speed sample per updated frame. CalculateAvgSpeed averages and empties this
                // list at each PostEvent on the timer thread, so both sides lock it.
                lock (_avg_speed) { _avg_speed.Add(CurSpeed); }

                // The near-finish sound plays once per job when the remaining navigation distance
                // is between 500 and 2000, the trailer is attached and loaded, and a convoy or
                // contract is active.
                if (!NotiEnd && NavigationDist < 2000 && NavigationDist > 500 && Attached && CargoLoaded && AppSettings.Work)
                {
                    NotiEnd = true;
                    if (AppSettings.overlay_sound == 0)
                    {
                        if (js_Conv_id > 0 || js_ContrVTC_long > 0 || js_Contr_long > 0)
                        {
                            SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_mileage_overfinish);
                            player.Play();
                            player.Dispose();
                        }
                    }
                }
                // A roll beyond ±0.222 counts as a tip-over and adds 10 to Damage. Because this
                // needs Damage below 9, it fires at most once until damage is reset. Example: 3
                // becomes 13. The check does not depend on AppSettings.Work.
                if (Damage < 9 && (data.TruckValues.CurrentValues.PositionValue.Orientation.Roll > 0.222 || data.TruckValues.CurrentValues.PositionValue.Orientation.Roll < -0.222))
                {
                    Damage += 10;
                    await PauseTimerAsync();
                    await TrackingSendRequest(2);
                    SoundFork(2);
                }
                // Plays the start sound on the first attached and loaded frame after a successful
                // start reply.
                if (NotiAttach && Attached && CargoLoaded && AppSettings.Work)
                {
                    NotiAttach = false;
                    if (AppSettings.overlay_sound == 0)
                    {
                        SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_start);
                        player.Play();
                        player.Dispose();
                    }
                }
            }
            catch (Exception exTel)
            {
                Logging.Crash("Telemetry:hsflk2fs23n4", exTel.ToString(), exTel.TargetSite.ToString(), targetSite: exTel.TargetSite.Module.FullyQualifiedName, hresult: exTel.HResult, source: exTel.Source);
            }
        }

        //---------------------------------EVENT START/END TRACK-----------------------------
        private async void TelemetryOnJobStarted(object sender, EventArgs e)
        {
            try
            {
                await Task.Delay(AppSettings.PauseStart);
                while (AppSettings.KeyId == "0") { await Task.Delay(5000); }
                Logging.Debug("Tracking", "Work start! Tracking Send.", Logging.VariationBug.Info);
                await TrackingSendRequest(0);
            }
            catch (Exception exTTS)
            {
                Logging.Crash("Telemetry:hgsdgw3fs23n4", exTTS.ToString(), exTTS.TargetSite.ToString(), targetSite: exTTS.TargetSite.Module.FullyQualifiedName, hresult: exTTS.HResult, source: exTTS.Source);
            }
        }
        private async void TelemetryJobCancelled(object sender, EventArgs e)
        {
            try
            {
                // Tracking stops here whatever the reply, and the success branch in
                // SendPostRequest also clears Work.
                await PauseTimerAsync();
                await TrackingSendRequest(3);
                AppSettings.Work = false;
                ErrCargoDuplicate = 0;
                ErrTeleport = 0;
                Logging.Debug("Tracking", "Work cancelled!", Logging.VariationBug.Info);
            }
            catch (Exception exTCs)
            {
                Logging.Crash("Telemetry:hsf23fsjg4", exTCs.ToString(), exTCs.TargetSite.ToString(), targetSite: exTCs.TargetSite.Module.FullyQualifiedName, hresult: exTCs.HResult, source: exTCs.Source);
            }
        }
        private async void TelemetryJobDelivered(object sender, EventArgs e)
        {
            try
            {
                // The delivery request is built while Work is still true. Work is then cleared and
                // the per-job error counters are reset.
                await PauseTimerAsync();
                await TrackingSendRequest(4);
                AppSettings.Work = false;
                ErrCargoDuplicate = 0;
                ErrTeleport = 0;
                Logging.Debug("Tracking", "Work delivered!", Logging.VariationBug.Info);
            }
            catch (Exception exTJd)
            {
                Logging.Crash("Telemetry:hs34grej4n4", exTJd.ToString(), exTJd.TargetSite.ToString(), targetSite: exTJd.TargetSite.Module.FullyQualifiedName, hresult: exTJd.HResult, source: exTJd.Source);
            }
        }
        //---------------------------------EVENT END TRACK-----------------------------

        public void PMStart()
        {
            // Until this runs, _timer is null, so PauseTimerAsync throws and the calling handler's
            // catch logs the error.
            _timer = new System.Timers.Timer(AppSettings.PostEvent);
            _timer.Elapsed += TimerElapsed;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }
        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread. The counter runs 1 to 10: ticks
        /// 3, 6 and 9 run BackSync, tick 10 runs PostEvent, and then the counter resets to 0.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            _secondCounter++;
            if (_secondCounter % 10 == 0)
            { PostEvent(sender, e); }
            else if (_secondCounter % 3 == 0)
            { BackSync(); }
            if (_secondCounter >= 10) { _secondCounter = 0; }
        }
        private async void PostEvent(object sender, ElapsedEventArgs e)
        {
            // Adds a sample only while tracking, in a known game, and with the SDK's job flag set.
            if (AppSettings.Work && inGame != "Unknown" && js_OnJob)
            {
                Hash = CreateMD5Hash(CitySourceId + CityDestinationId + CompanySourceId + CompanyDestinationId + TIDCurrentCargo + CurrentTruckName + ForkliftType + CargoName);
                long unixTickStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                AvgSpeed = CalculateAvgSpeed();
                // One sample holds the integer position, the heading, the rounded average speed
                // since the last sample and the rounded peak speed. _maxSpeed is then zeroed so
                // the next sample measures a fresh peak.
                _data[unixTickStart] = new Dictionary<string, object>
                {
                    { "X", (int)CoordinateX },
                    { "Y", (int)CoordinateY },
                    { "H", Heading },
                    { "A", (int)Math.Round(AvgSpeed, 0) },
                    { "M", (int)Math.Round(MaxSpeed, 0) }
                };
                _maxSpeed = 0;
                // Posts only when more than PostInterval ms, converted to seconds, have passed
                // since the last successful reply set DateSend. Example: an interval of 60000
                // needs DateSend to be more than 60 s old. A failed post leaves DateSend
                // unchanged, so the next PostEvent tries again.
                if (AppSettings.DateSend < (unixTickStart - (AppSettings.PostInterval / 1000)))
                {
                    // An unchanged odometer since the last post means the truck has not moved, so
                    // the buffered samples are dropped instead of sent. Odometr is 0 on a new job,
                    // so the first post goes out.
                    if (Odometr == Mileage) { _data.Clear(); } else { await TrackingSendRequest(1); }
                }
            }
        }
        /// <summary>
        /// Works out the values for the overlay and the page from the current state. It runs from
        /// the timer and after each successful reply.
        /// </summary>
        private void BackSync()
        {
            try
            {
                // Resolves the -1 marker so the distance driven reads 0 right now. Example: a
                // Mileage of 1000 with a detached distance of 20 gives a start of 980.
                if (js_startOdometr == -1f) { js_startOdometr = Mileage - js_Mileage_att; }

                float lfuel = FuelFull;
                // Distance driven with the trailer, which is the odometer minus the start minus
                // the distance the server counted as detached. A negative result is clamped to 0
                // below.
                float Mileage_pod = Mileage - js_startOdometr - js_Mileage_att;
                float distanceLeft = 0f;
                int driveP = 0;
                int conP = 0;
                int conMR = 0;
                int contrVTCP = 0;
                int contrVTCMR = 0;
                int contrP = 0;
                int contrMR = 0;
                bool contrShown = false, contrVTCShown = false, convShown = false;
                string convStr = "", contrMStr = "", contrVTCMStr = "";
                if (Attached)
                {
                    // A base distance of 0 becomes 1 so the percentage below never divides by
                    // zero.
                    if (CurrentBaseDistance == 0) { CurrentBaseDistance = 1; }
                    distanceLeft = NavigationDist / 1000f;
                    // Route percentage from navigation. Example: base 500 km, NavigationDist
                    // 100000 m gives distanceLeft 100, and (500 - 100) / 500 * 100 = 80. The result
                    // is clamped to 1..100.
                    driveP = MinMaxCalc(((CurrentBaseDistance - distanceLeft) / CurrentBaseDistance) * 100);
                }
                // Example: a start of 980, detached 20 and Mileage 990 give -10, which is shown as
                // 0.
                if (Mileage_pod < 0) { Mileage_pod = 0; }
                string mil = "км";
                string fu = "л";
                // In the game whose name is "Ats", distances switch from km to miles (÷1.609344)
                // and fuel from litres to US gallons (÷3.78541). driveP was computed before this
                // step and is a ratio, so it does not change.
                if (inGame == "Ats")
                {
                    mil = "миль";
                    fu = "гал";
                    distanceLeft = distanceLeft / 1.609344f;
                    Mileage_pod = Mileage_pod / 1.609344f;
                    lfuel = lfuel / 3.78541f;
                }
                if (distanceLeft < 0) { distanceLeft = 0; }
                if (lfuel < 0) { lfuel = 0; }
                // Convoy progress. Example: length 300 and 120 driven give 40% and 180 remaining.
                // MinMaxCalc keeps the percent between 1 and 100 and MinNullCalc keeps the
                // remainder at or above 0.
                if (js_Conv_long > 0)
                {
                    conP = MinMaxCalc(Mileage_pod / js_Conv_long * 100);
                    conMR = MinNullCalc(js_Conv_long - Mileage_pod);
                    convShown = true;
                    convStr = string.Format("       Конвой: {0} {1} {2}%", conMR, mil, conP);
                }
                // The company contract line shows only while damage is within the contract's
                // allowance and fewer than 3 speed violations have been recorded.
                if (js_ContrVTC_long > 0 && js_ContrVTC_damag >= js_Damage && js_ErrCurSpeed < 3)
                {
                    contrVTCP = MinMaxCalc(Mileage_pod / js_ContrVTC_long * 100);
                    contrVTCMR = MinNullCalc(js_ContrVTC_long - Mileage_pod);
                    contrVTCShown = true;
                    contrVTCMStr = string.Format("       Контракт ВТК: {0} {1} {2}%", contrVTCMR, mil, contrVTCP);
                }
                if (js_Contr_long > 0 && js_ErrCurSpeed < 3)
                {
                    // Personal contract damage rule: flag 1 allows no damage, flag 0 allows less
                    // than 50%, and any other flag hides the line.
                    if ((js_Contr_damag == 1 && js_Damage < 1) || (js_Contr_damag == 0 && js_Damage < 50))
                    {
                        contrP = MinMaxCalc(Mileage_pod / js_Contr_long * 100);
                        contrMR = MinNullCalc(js_Contr_long - Mileage_pod);
                        contrShown = true;
                        contrMStr = string.Format("       Контракт: {0} {1} {2}%", contrMR, mil, contrP);
                    }
                }

                //-----OVERLAY SEND------------------- 
                string dataSync = System.Text.Json.JsonSerializer.Serialize(new
                {
                    sdkActive = SdkActive,
                    onJob = js_OnJob,
                    work = AppSettings.Work,
                    STM = js_startOdometr,
                    damage = js_Damage,
                    Attach = js_Mileage_att,
                    ErrSpeed = js_ErrCurSpeed,
                    pODO = (int)Mileage_pod,
                    Mileage = Mileage,
                    Fuel = (int)lfuel,
                    game = inGame,
                    MassCargo = MassCargo,
                    CargoName = CargoName,
                    CompanySource = CompanySource,
                    CompanyDestination = CompanyDestination,
                    CitySource = CitySource,
                    CityDestination = CityDestination,
                    CurrentBaseDist = CurrentBaseDistance,
                    NavigationDist = NavigationDist,
                    TrailerDamageWheel = TrailerDamageWheel,
                    TIDCargo = TIDCurrentCargo,
                    Market = ForkliftType,
                    drL = contrShown,
                    drV = contrVTCShown,
                    con = convShown,
                    contrP = contrP,
                    vtcP = contrVTCP,
                    conP = conP
                });
                // Builds a call to the page's BackSync function, with the serialized object passed
                // as a JavaScript object literal.
                string script = "BackSync(" + dataSync + ");";
                // Runs on the UI thread because the timer and HTTP continuations are not on it. If
                // no MainWindow is open, nothing is executed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var wnd = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    wnd?.browser.ExecuteScriptAsync(script);
                });

                //-----OVERLAY------------------- Name job, Distance, bar, fuel, damage
                string ovText = "Свободен как ветер";
                string jobInfo = "";
                // Job and distance text appear only while on a job with tracking on. Otherwise the
                // idle text is shown with an empty second line.
                if (js_OnJob && AppSettings.Work)
                {
                    ovText = string.Format("Груз из {0}, {1} в {2}, {3}: {4} {5} {6}%{7}{8}{9}", CitySource, CompanySource, CityDestination, CompanyDestination, (int)distanceLeft, mil, driveP, contrMStr, contrVTCMStr, convStr);
                    jobInfo = string.Format("Пробег: {0} {1}       Ущерб: {2} %       Расход: {3} {4}       Превышения: {5}", (int)Mileage_pod, mil, js_Damage, (int)lfuel, fu, js_ErrCurSpeed);
                }
                // Both lines go to the overlay even when it is hidden, so its text is current when
                // it is shown again.
                _graphicsOverlay.SetOverlayText(ovText, jobInfo);
            }
            catch (HttpRequestException exHTTPbs)
            {
                // Logs a debug line and a crash record for HTTP errors.
                Logging.Debug("BackSync", "Error" + exHTTPbs.Message, Logging.VariationBug.Error);
                Logging.Crash("BackSync:jghks5jdfjwsh", exHTTPbs.ToString(), exHTTPbs.TargetSite.ToString(), targetSite: exHTTPbs.TargetSite.Module.FullyQualifiedName, hresult: exHTTPbs.HResult, source: exHTTPbs.Source);
            }
        }
        /// <summary>
        /// Clamps to the range 1 to 100, then truncates. Examples: 0.4 gives 1, 57.9 gives 57 and
        /// 130 gives 100.
        /// </summary>
        private int MinMaxCalc(float val)
        {
            if (val <= 1) { val = 1; }
            if (val >= 100) { val = 100; }
            return (int)val;
        }

        /// <summary>
        /// Negative values become 0, and other values are truncated. Example: 179.6 gives 179.
        /// </summary>
        private int MinNullCalc(float val)
        {
            if (val <= 0) { val = 0; }
            return (int)val;
        }

        /// <summary>
        /// Callers await this before sending, so the timer is stopped for PauseEvent ms and is
        /// running again by the time their request goes out. This keeps timer ticks from landing in
        /// that window.
        /// </summary>
        public async Task PauseTimerAsync()
        {
            _timer.Enabled = false;
            await Task.Delay(AppSettings.PauseEvent);
            _timer.Enabled = true;
        }
        /// <summary>
        /// Nothing is sent while the key is still set to "0". CreateParameters runs first, so its
        /// counter resets and buffer drains take effect whatever the outcome of the post.
        /// </summary>
        public async Task TrackingSendRequest(int type)
        {
            if (AppSettings.KeyId != "0")
            {
                await SendPostRequest(type, CreateParameters(type));
            }
        }
        //0 - true, 1 - error, 2 - damag, 3 - new cargo
        public void SoundFork(int type)
        {
            // Any nonzero overlay_sound mutes every sound. A type outside 0 to 3 plays nothing.
            if (AppSettings.overlay_sound == 0)
            {
                if (type == 0)
                {
                    SoundPlayer player = new SoundPlayer(Properties.Resources._fork_prov_internet);
                    player.Play();
                    player.Dispose();
                }
                else if (type == 1)
                {
                    SoundPlayer player = new SoundPlayer(Properties.Resources._fork_error);
                    player.Play();
                    player.Dispose();
                }
                else if (type == 2)
                {
                    SoundPlayer player = new SoundPlayer(Properties.Resources._fork_damag);
                    player.Play();
                    player.Dispose();
                }
                else if (type == 3)
                {
                    SoundPlayer player = new SoundPlayer(Properties.Resources._fork_conv);
                    player.Play();
                    player.Dispose();
                }
            }
        }
        /// <summary>
        /// Gzips the UTF-8 text and returns it as Base64. leaveOpen is true so the stream is still
        /// readable after the gzip writer is disposed. That disposal writes the gzip footer, so
        /// ToArray must come after the inner using block.
        /// </summary>
        private static string CompressAndEncode(string data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                {
                    byte[] jsonBytes = Encoding.UTF8.GetBytes(data);
                    gzip.Write(jsonBytes, 0, jsonBytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
        /// <summary>
        /// Builds the form body for a request type and resets or drains state along the way. Types
        /// outside 0 to 4 return null.
        /// </summary>
        private FormUrlEncodedContent CreateParameters(int type)
        {
            switch (type)
            {
                case 0://START
                    // Start resets every per-job counter and sets js_startOdometr to the current
                    // mileage before the start reply overwrites these values. Both buffers are
                    // emptied so no samples from a previous job are carried over.
                    ErrCurSpeed = 0;
                    _ErrCurSpeed = 0;
                    Odometr = 0;
                    _damage = 0f;
                    FuelFull = 0;
                    Mileage_att = 0;
                    FuelCorrectApi = 1;
                    js_startOdometr = Mileage;
                    NotiEnd = false;
                    NotiAttach = false;
                    _TrailerDamageWheel = 0f;
                    ErrSend = 0;
                    Hash = CreateMD5Hash(CitySourceId + CityDestinationId + CompanySourceId + CompanyDestinationId + TIDCurrentCargo + CurrentTruckName + ForkliftType + CargoName);
                    _data.Clear();
                    lock (_data_teleport) { _data_teleport.Clear(); }
                    // Number fields use ToString, which formats them in the current culture. Truck
                    // names go through GetTruckID so only the last dot segment is sent.
                    return new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string,string>("hash", Hash),
                        new KeyValuePair<string,string>("CoordinateX", CoordinateX.ToString()),
                        new KeyValuePair<string,string>("CoordinateY", CoordinateY.ToString()),
                        new KeyValuePair<string,string>("isGame", inGame),
                        new KeyValuePair<string,string>("UserKeyId", AppSettings.KeyId),
                        new KeyValuePair<string,string>("CurrentTruckName", GetTruckID(CurrentTruckName)),
                        new KeyValuePair<string,string>("TIDCurrentCargo", TIDCurrentCargo),
                        new KeyValuePair<string,string>("Mileage", Mileage.ToString()),
                        new KeyValuePair<string,string>("FuelRate", FuelRate.ToString()),
                        new KeyValuePair<string,string>("ForkliftType", ForkliftType),
                        new KeyValuePair<string,string>("CitySourceId", CitySourceId),
                        new KeyValuePair<string,string>("CityDestinationId", CityDestinationId),
                        new KeyValuePair<string,string>("CompanySourceId", CompanySourceId),
                        new KeyValuePair<string,string>("CompanyDestinationId", CompanyDestinationId),
                        new KeyValuePair<string,string>("CargoName", CargoName),
                        new KeyValuePair<string,string>("MassCargo", MassCargo.ToString()),
                        new KeyValuePair<string,string>("VersProgram", AppSettings.Version),
                        new KeyValuePair<string,string>("IsSpecialCargo", IsSpecialCargo.ToString()),
                        new KeyValuePair<string,string>("CompanySource", CompanySource),
                        new KeyValuePair<string,string>("CompanyDestination", CompanyDestination),
                        new KeyValuePair<string,string>("CitySource", CitySource),
                        new KeyValuePair<string,string>("CityDestination", CityDestination),
                        new KeyValuePair<string,string>("CurrentBaseDistance", CurrentBaseDistance.ToString()),
                        new KeyValuePair<string,string>("TrailerId", TrailerId.ToString()),
                        new KeyValuePair<string,string>("ErrCargoDuplicate", ErrCargoDuplicate.ToString()),
                        new KeyValuePair<string,string>("TrailerPlate", TrailerPlate.ToString()),
                        new KeyValuePair<string,string>("TrailerPlateCountry", TrailerPlateCountry.ToString()),
                        new KeyValuePair<string,string>("TruckPlate", TruckPlate.ToString()),
                        new KeyValuePair<string,string>("TruckPlateCountry", TruckPlateCountry.ToString()),
                        new KeyValuePair<string,string>("ForecastInOffline", ForecastInOffline.ToString()),
                        new KeyValuePair<string,string>("VersTelem", VersTelem),
                        new KeyValuePair<string,string>("VersDll", VersDll),
                        new KeyValuePair<string,string>("VersGame", VersGame)
                    });
                case 1://ONE POST
                    // The samples are sent as gzipped, Base64 JSON. Jumps are sent as plain JSON,
                    // or as an empty string when there are none. Both buffers are emptied as they
                    // are read.
                    Hash = CreateMD5Hash(CitySourceId + CityDestinationId + CompanySourceId + CompanyDestinationId + TIDCurrentCargo + CurrentTruckName + ForkliftType + CargoName);
                    string compressedBase64ArrayJson = CompressAndEncode(JsonConvert.SerializeObject(_data, Formatting.Indented));
                    _data.Clear();
                    string telems;
                    lock (_data_teleport)
                    {
                        telems = _data_teleport.Keys.Count == 0 ? string.Empty : JsonConvert.SerializeObject(_data_teleport, Formatting.Indented);
                        _data_teleport.Clear();
                    }
                    // Example: an Odometr of 1200 and a Mileage of 1215.5 send 15.5. On the first
                    // post of a job Odometr is 0, so 0 is sent and only the baseline is stored.
                    if (Odometr > 0) { xMileage = Mileage - Odometr; } else { xMileage = 0; }
                    Odometr = Mileage;
                    return new FormUrlEncodedContent(new[] {
                        new KeyValuePair<string, string>("h", Hash),
                        new KeyValuePair<string, string>("G", inGame),
                        new KeyValuePair<string, string>("K", AppSettings.KeyId),
                        new KeyValuePair<string, string>("M", Mileage.ToString()),
                        new KeyValuePair<string, string>("xM", xMileage.ToString()),
                        new KeyValuePair<string, string>("attM", Mileage_att.ToString()),
                        new KeyValuePair<string, string>("D", Damage.ToString()),
                        new KeyValuePair<string, string>("F", FuelRate.ToString()),
                        new KeyValuePair<string, string>("V", AppSettings.Version),
                        new KeyValuePair<string, string>("X", CoordinateX.ToString()),
                        new KeyValuePair<string, string>("Y", CoordinateY.ToString()),
                        new KeyValuePair<string, string>("XYArr", compressedBase64ArrayJson),
                        new KeyValuePair<string, string>("XYTel", telems),
                        new KeyValuePair<string, string>("Offlin", ForecastInOffline.ToString()),
                        new KeyValuePair<string, string>("ErrT", ErrTeleport.ToString()),
                        new KeyValuePair<string, string>("ErrS", ErrSend.ToString())
                    });
                case 2://CHANGE SPEED, DAMAG
                    // A small event post carrying the current damage and speed-violation count.
                    Hash = CreateMD5Hash(CitySourceId + CityDestinationId + CompanySourceId + CompanyDestinationId + TIDCurrentCargo + CurrentTruckName + ForkliftType + CargoName);
                    return new FormUrlEncodedContent(new[] {
                        new KeyValuePair<string, string>("hash", Hash),
                        new KeyValuePair<string, string>("isGame", inGame),
                        new KeyValuePair<string, string>("UserKeyId", AppSettings.KeyId),
                        new KeyValuePair<string, string>("Damage", Damage.ToString()),
                        new KeyValuePair<string, string>("SpeedErr", ErrCurSpeed.ToString()),
                        new KeyValuePair<string, string>("VersProgram", AppSettings.Version),
                        new KeyValuePair<string, string>("CoordinateX", CoordinateX.ToString()),
                        new KeyValuePair<string, string>("CoordinateY", CoordinateY.ToString())
                    });
                case 3://CANCELLED JOB
                    // Reuses the last computed Hash rather than computing it again.
                    return new FormUrlEncodedContent(new[] {
                        new KeyValuePair<string, string>("hash", Hash),
                        new KeyValuePair<string, string>("isGame", inGame),
                        new KeyValuePair<string, string>("UserKeyId", AppSettings.KeyId),
                        new KeyValuePair<string, string>("Mileage", Mileage.ToString()),
                        new KeyValuePair<string, string>("Damage", Damage.ToString()),
                        new KeyValuePair<string, string>("VersProgram", AppSettings.Version),
                        new KeyValuePair<string, string>("CoordinateX", CoordinateX.ToString()),
                        new KeyValuePair<string, string>("CoordinateY", CoordinateY.ToString())
                    });
                case 4://JOB DELIVERED
                    // At delivery the samples are sent as uncompressed JSON. The distance since
                    // the last post is computed the same way as in type 1.
                    string jsonEndArray = JsonConvert.SerializeObject(_data, Formatting.Indented);
                    _data.Clear();
                    string telemJ;
                    lock (_data_teleport)
                    {
                        telemJ = _data_teleport.Keys.Count == 0 ? string.Empty : JsonConvert.SerializeObject(_data_teleport, Formatting.Indented);
                        _data_teleport.Clear();
                    }
                    if (Odometr > 0) { xMileage = Mileage - Odometr; } else { xMileage = 0; }
                    Odometr = Mileage;
                    // NotDamageError is 1 only when no wheel damage was recorded during the job.
                    int errDmgW = 1; if (TrailerDamageWheel > 0) { errDmgW = 0; }

                    return new FormUrlEncodedContent(new[] {
                            new KeyValuePair<string, string>("hash", Hash),
                            new KeyValuePair<string, string>("CoordinateX", CoordinateX.ToString()),
                            new KeyValuePair<string, string>("CoordinateY", CoordinateY.ToString()),
                            new KeyValuePair<string, string>("isGame", inGame),
                            new KeyValuePair<string, string>("UserKeyId", AppSettings.KeyId),
                            new KeyValuePair<string, string>("CurrentTruckName", GetTruckID(CurrentTruckName)),
                            new KeyValuePair<string, string>("Mileage", Mileage.ToString()),
                            new KeyValuePair<string, string>("xMileage", xMileage.ToString()),
                            new KeyValuePair<string, string>("Damage", Damage.ToString()),
                            new KeyValuePair<string, string>("FuelRate", FuelRate.ToString()),
                            new KeyValuePair<string, string>("MaxSpeed", MaxSpeed.ToString()),
                            new KeyValuePair<string,string>("VersProgram", AppSettings.Version),
                            new KeyValuePair<string,string>("CurrentBaseDistance", CurrentBaseDistance.ToString()),
                            new KeyValuePair<string,string>("Exp", Exp.ToString()),
                            new KeyValuePair<string,string>("EarnedMoney", EarnedMoney.ToString()),
                            new KeyValuePair<string,string>("NotDamageError", errDmgW.ToString()),
                            new KeyValuePair<string,string>("ForecastInOffline", ForecastInOffline.ToString()),
                            new KeyValuePair<string,string>("CoordinateArr", jsonEndArray),
                            new KeyValuePair<string,string>("CoordinateTel", telemJ),
                            new KeyValuePair<string,string>("ErrTeleport", ErrTeleport.ToString()),
                            new KeyValuePair<string,string>("VersTelem", VersTelem),
                            new KeyValuePair<string,string>("VersDll", VersDll),
                            new KeyValuePair<string,string>("VersGame", VersGame),
                            new KeyValuePair<string,string>("TruckManufacture", BrandTruck),
                            new KeyValuePair<string,string>("IsContract", js_ContrVTC_long.ToString()),
                            new KeyValuePair<string,string>("ErrSend", ErrSend.ToString())
                                        });
                default:
                    return null;
            }
        }

        private async Task SendPostRequest(int type, FormUrlEncodedContent parameters)
        {
            try
            {
                // The endpoint name comes from TYPE_TRACKING indexed by type. A non-success status
                // makes EnsureSuccessStatusCode throw HttpRequestException, which the outer catch
                // counts in ErrSend.
                HttpResponseMessage response = await client.PostAsync(AppSettings.SERVER_TRACKING + "api_tracking_" + AppSettings.TYPE_TRACKING[type] + ".php", parameters);
                response.EnsureSuccessStatusCode();
                string responseString = await response.Content.ReadAsStringAsync();
                try
                {
                    JObject json = JObject.Parse(responseString);
                    // The reply's values are applied only when Error is false. A reply with Error
                    // true changes nothing, not even ErrSend.
                    if (json.Value<bool>("Error") == false)
                    {
                        int fuel = json.Value<int>("Fuel");
                        int startStOdometr = json.Value<int>("stOdometr");
                        int attOdometr = json.Value<int>("attOdometr");
                        int damage = json.Value<int>("Damage");
                        int ErrSpeed = json.Value<int>("ErrSpeed");
                        int Conv_long = json.Value<int>("Conv_long");
                        int Conv_id = json.Value<int>("Conv_id");
                        int ContrVTC_damag = json.Value<int>("ContrVTC_damag");
                        int ContrVTC_long = json.Value<int>("ContrVTC_long");
                        int Contr_damag = json.Value<int>("Contr_damag");
                        int Contr_long = json.Value<int>("Contr_long");

                        switch (type)
                        {
                            case 0://EVENT START
                                // A successful start turns tracking on and takes the server's
                                // fuel, start odometer, detached distance and limits. Local Damage
                                // and ErrCurSpeed are raised to the server's values when those are
                                // higher, and never lowered.
                                AppSettings.DateSend = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                AppSettings.Work = true;
                                ErrCurSpeed = 0;
                                _ErrCurSpeed = 0;
                                _damage = 0;
                                Odometr = 0;
                                ErrCargoDuplicate = 0;
                                ErrTeleport = 0;
                                _TrailerDamageWheel = 0;
                                NotiEnd = false;
                                NotiAttach = true;
                                FuelFull = fuel;
                                js_startOdometr = startStOdometr;
                                js_Mileage_att = attOdometr;
                                js_Damage = damage; if (Damage < js_Damage) { Damage = js_Damage; }
                                js_ErrCurSpeed = ErrSpeed; if (ErrCurSpeed < js_ErrCurSpeed) { ErrCurSpeed = js_ErrCurSpeed; }
                                js_Conv_long = Conv_long;
                                js_Conv_id = Conv_id;
                                js_ContrVTC_damag = ContrVTC_damag;
                                js_ContrVTC_long = ContrVTC_long;
                                js_Contr_damag = Contr_damag;
                                js_Contr_long = Contr_long;
                                // A start odometer of 0 from the server becomes the -1 marker, so
                                // BackSync works it out locally.
                                if (js_startOdometr == 0) { js_startOdometr = -1f; }
                                Logging.Debug("Tracking (0 - start)", "Request: " + responseString, Logging.VariationBug.Info);
                                break;
                            case 1://EVENT WAY
                                AppSettings.DateSend = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                // Server fuel replaces the local total only when it is above 1.
                                if (fuel > 1)
                                {
                                    FuelFull = fuel;
                                    FuelCorrectApi = 1;
                                }
                                js_startOdometr = startStOdometr;
                                js_Mileage_att = attOdometr;
                                js_Damage = damage;
                                js_ErrCurSpeed = ErrSpeed;
                                // The convoy sound plays when the server first reports a convoy id
                                // for this job.
                                if (js_Conv_id == 0 && Conv_id > 0) { SoundFork(3); }//Сообщение о попадании груза
                                js_Conv_long = Conv_long;
                                js_Conv_id = Conv_id;
                                Logging.Debug("Tracking (1 - way)", "Request: " + responseString, Logging.VariationBug.Info);
                                break;
                            case 2://EVENTs SPEED, DAMAGE
                                    Logging.Debug("Tracking (2 - event)", "Request: " + responseString, Logging.VariationBug.Info);
                                break;
                            case 3://EVENT CANCEL
                                // Cancel and delivery replies stop tracking, clear the start-sound
                                // latch and play their own sound.
                                AppSettings.DateSend = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                NotiAttach = false;
                                AppSettings.Work = false; if (AppSettings.overlay_sound == 0) { SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_cancel); player.Play(); player.Dispose(); } Logging.Debug("Tracking (3 - refus)", "Request: " + responseString, Logging.VariationBug.Info);
                                break;
                            case 4://EVENT SUCCESS END
                                AppSettings.DateSend = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                NotiAttach = false;
                                AppSettings.Work = false; if (AppSettings.overlay_sound == 0) { SoundPlayer player = new SoundPlayer(Properties.Resources._forklift_finish); player.Play(); player.Dispose(); } Logging.Debug("Tracking (4 - delivery)", "Request: " + responseString, Logging.VariationBug.Info);
                                break;
                        }
                        // After any parsed success reply the local detached distance returns to 0,
                        // so the next attM covers only distance since this reply. BackSync then
                        // refreshes the display at once.
                        Mileage_att = 0;
                        BackSync();
                        ErrSend = 0;
                    }

                }
                catch (JsonReaderException exJSONr) { ErrSend++; Logging.Debug("Tracking", "Ошибка JSON: " + exJSONr.Message + " // Ответ сервера: " + responseString, Logging.VariationBug.Error); }
            }
            catch (HttpRequestException exHTTP) { ErrSend++; Logging.Debug("Tracking", "SendERROR_" + AppSettings.TYPE_TRACKING[type] + "  // " + exHTTP.Message, Logging.VariationBug.Error); Logging.Crash("Tracking:re4greg23ge1", exHTTP.ToString(), exHTTP.TargetSite.ToString(), targetSite: exHTTP.TargetSite.Module.FullyQualifiedName, hresult: exHTTP.HResult, source: exHTTP.Source); }
            catch (Exception ex) { ErrSend++; Logging.Debug("Tracking", "SendERROR_1_" + AppSettings.TYPE_TRACKING[type] + "  // " + ex.Message, Logging.VariationBug.Error); Logging.Crash("Tracking:rweg2we9e31", ex.ToString(), ex.TargetSite.ToString(), targetSite: ex.TargetSite.Module.FullyQualifiedName, hresult: ex.HResult, source: ex.Source); SoundFork(1); }
        }
        /// <summary>
        /// Returns the mean of the buffered samples and empties the buffer, or 0 if it is empty.
        /// Example: 60, 62 and 65 give 62.33, which rounds to 62. Math.Round rounds halves to even,
        /// so 62.5 gives 62.
        /// </summary>
        public double CalculateAvgSpeed()
        {
            lock (_avg_speed)
            {
                if (_avg_speed.Count == 0) { return 0; }
                double avgSum = 0;
                foreach (double speedVar in _avg_speed) { avgSum += speedVar; }
                double avgSpeed = Math.Round(avgSum / _avg_speed.Count);
                _avg_speed.Clear();
                return avgSpeed;
            }

        }

        /// <summary>
        /// Lowercase 32-character hex MD5 of the UTF-8 text. The same job fields always give the
        /// same hash, and null fields join in as empty text.
        /// </summary>
        private static string CreateMD5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(text);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
        //----------------------------- CLOSING PROGRAM -----------------------
        public void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Disposes the SDK client, then stops and drops the timer, then closes the browser on
            // the UI thread.
            Logging.Debug("Exit", "See you soon...",Logging.VariationBug.Info);
            Telemetry.Dispose();
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var wnd = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                wnd?.BrowserClose();
            });
        }

        public static async Task SendPostDlc(string _dlcEts2, string _dlcAts)
        {
            // Checks every 5 s until a key is set, then sends once.
            while (AppSettings.KeyId == "0") { await Task.Delay(5000); } //ожидание запуска телеметрии
            await SendPostDlc_xSend(_dlcEts2, _dlcAts);
        }
        public static async Task SendPostDlc_xSend(string _dlcEts2, string _dlcAts)
        {
            // Sends only if at least one DLC list is not blank. Only HttpRequestException is
            // caught, so other errors reach the caller.
            if (!string.IsNullOrWhiteSpace(_dlcEts2) || !string.IsNullOrWhiteSpace(_dlcAts))
            {
                FormUrlEncodedContent parameters = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string,string>("ETS2", _dlcEts2),
                        new KeyValuePair<string,string>("ATS", _dlcAts),
                        new KeyValuePair<string,string>("E", AppSettings.ETS2.ToString()),
                        new KeyValuePair<string,string>("A", AppSettings.ATS.ToString()),
                        new KeyValuePair<string,string>("UserKeyId", AppSettings.KeyId),
                    });
                try
                {
                    HttpResponseMessage response = await client.PostAsync(AppSettings.SERVER_TRACKING + "api_dlc.php", parameters);
                    response.EnsureSuccessStatusCode();
                    string responseString = await response.Content.ReadAsStringAsync();
                    Logging.Debug("DLC", "Send: " + responseString, Logging.VariationBug.Info);
                }
                catch (HttpRequestException ex) // non success HTTP code responses from server
                {
                    Logging.Debug("DLC", "SendERROR: " + ex.Message, Logging.VariationBug.Error);
                    Logging.Crash("DLC:3hsdfqs23fwe4", ex.ToString(), ex.TargetSite.ToString(), targetSite: ex.TargetSite.Module.FullyQualifiedName, hresult: ex.HResult, source: ex.Source);
                }
            }
            else
            {
                Logging.Debug("DLC", "DLC has not been send", Logging.VariationBug.Info);
            }
        }
        /// <summary>
        /// Returns the last dot-separated segment of the id. Example: "vehicle.scania.r" gives "r".
        /// A blank id or a blank last segment, as in "a.b.", gives "scout", and any exception gives
        /// "-scout-".
        /// </summary>
        public static string GetTruckID(string truck)
        {
            try
            {
                string[] TruckSplit;
                if (!string.IsNullOrWhiteSpace(truck))
                {
                    TruckSplit = truck.Split('.');
                }
                else
                {
                    return "scout"; //default models
                }
                if (!string.IsNullOrWhiteSpace(TruckSplit[TruckSplit.Length - 1]))
                {
                    return TruckSplit[TruckSplit.Length - 1];
                }
                return "scout"; //default models
            }
            catch (Exception EX)
            {
                Logging.Crash("GetTruckID:qwfdewr3fwl", EX.ToString(), EX.TargetSite.ToString(), truck, EX.TargetSite.Module.FullyQualifiedName, EX.HResult, EX.Source);
                return "-scout-"; //default models
            }
        }
    }
}
