/*
 * Pairs a boolean flag with a message text.
 */
namespace Runtime_Library
{
    internal sealed class LicenseResult
    {
        public bool flag { get; set; }

        public string msg { get; set; }
    }
}
