/*
 * Gives access to files embedded in this assembly: the telemetry DLL as a byte array and the
 * sounds as streams. Every getter looks up its resource by manifest name through Open, so a
 * property works only while the embedded name matches the string it passes.
 */
using System.IO;

namespace MelneTo.Properties
{
    /// <summary>
    /// The files of src/Resources, embedded under their file names. Each sound is a new stream on
    /// each call, since SoundPlayer reads it to the end.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Copies the whole embedded DLL into a new array on every read.
        /// </summary>
        internal static byte[] GalriRioTelemetry
        {
            get
            {
                using (var stream = Open("GalriRioTelemetry.dll"))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// The caller owns each returned stream and should dispose it.
        /// </summary>
        internal static Stream _forklift_speedlimitt { get { return Open("forklift_speedlimitt.wav"); } }
        internal static Stream _forklift_speedlimitt_end { get { return Open("forklift_speedlimitt_end.wav"); } }
        internal static Stream _forklift_mileage_overfinish { get { return Open("forklift_mileage_overfinish.wav"); } }
        internal static Stream _forklift_start { get { return Open("forklift_start.wav"); } }
        internal static Stream _forklift_cancel { get { return Open("forklift_cancel.wav"); } }
        internal static Stream _forklift_finish { get { return Open("forklift_finish.wav"); } }
        internal static Stream _fork_prov_internet { get { return Open("fork_prov_internet.wav"); } }
        internal static Stream _fork_error { get { return Open("fork_error.wav"); } }
        internal static Stream _fork_damag { get { return Open("fork_damag.wav"); } }
        internal static Stream _fork_conv { get { return Open("fork_conv.wav"); } }

        private static Stream Open(string name)
        {
            // Returns null when no resource has exactly this name, and GalriRioTelemetry then
            // fails with a NullReferenceException.
            return typeof(Resources).Assembly.GetManifestResourceStream(name);
        }
    }
}
