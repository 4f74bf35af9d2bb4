// Replacement for the telemetry client's frame: only the values that the program reads, and the
// two job flags that SCSSdkTelemetry raises its events from. Absent values keep their defaults.
namespace SCSSdkClient.Object
{
    public enum Game
    {
        Unknown,
        Ets2,
        Ats
    }

    public enum Market
    {
        cargo_market,
        quick_job,
        freight_market,
        external_contracts,
        external_market
    }

    public class SCSTelemetry
    {
        public Game Game;
        public bool SdkActive;
        public bool Paused;
        public long MultiplayerTimeOffset;
        public uint DllVersion;
        public VersionValues TelemetryVersion = new VersionValues();
        public VersionValues GameVersion = new VersionValues();
        public Job JobValues = new Job();
        public SpecialEvents SpecialEventsValues = new SpecialEvents();
        public Truck TruckValues = new Truck();
        public Trailer[] TrailerValues = { new Trailer() };
        public GamePlayEvents GamePlay = new GamePlayEvents();
        public Navigation NavigationValues = new Navigation();

        public class VersionValues
        {
            public uint Major;
            public uint Minor;
        }

        public class Job
        {
            public bool CargoLoaded;
            public bool SpecialJob;
            public Market Market;
            public uint PlannedDistanceKm;
            public string CitySourceId = "";
            public string CityDestinationId = "";
            public string CompanySourceId = "";
            public string CompanyDestinationId = "";
            public string CitySource = "";
            public string CityDestination = "";
            public string CompanySource = "";
            public string CompanyDestination = "";
            public Cargo CargoValues = new Cargo();
        }

        public class Cargo
        {
            public string Id = "";
            public string Name = "";
            public float Mass;
        }

        public class SpecialEvents
        {
            public bool OnJob;
            public bool JobDelivered;
            public bool JobCancelled;
        }

        public class Truck
        {
            public TruckConstants ConstantsValues = new TruckConstants();
            public TruckCurrent CurrentValues = new TruckCurrent();
        }

        public class TruckConstants
        {
            public string Id = "";
            public string Brand = "";
            public string LicensePlate = "";
            public string LicensePlateCountryId = "";
        }

        public class TruckCurrent
        {
            public Dashboard DashboardValues = new Dashboard();
            public Placement PositionValue = new Placement();
        }

        public class Dashboard
        {
            public float Odometer;
            public SpeedValues Speed = new SpeedValues();
            public Fuel FuelValue = new Fuel();
        }

        public class SpeedValues
        {
            public float Kph;
        }

        public class Fuel
        {
            public float Amount;
        }

        public class Placement
        {
            public Vector Position = new Vector();
            public Euler Orientation = new Euler();
        }

        public class Vector
        {
            public double X;
            public double Z;
        }

        public class Euler
        {
            public float Heading;
            public float Roll;
        }

        public class Trailer
        {
            public bool Attached;
            public string Id = "";
            public string LicensePlate = "";
            public string LicensePlateCountryId = "";
            public Damage DamageValues = new Damage();
        }

        public class Damage
        {
            public float Cargo;
            public float Wheels;
        }

        public class GamePlayEvents
        {
            public Delivered JobDelivered = new Delivered();
        }

        public class Delivered
        {
            public long Revenue;
            public int EarnedXp;
        }

        public class Navigation
        {
            public float NavigationDistance;
        }
    }
}
