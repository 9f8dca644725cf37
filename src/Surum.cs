/*
 * Holds the version text that Main writes into the log at startup.
 */
namespace DPIKalkan
{
    public static class Surum
    {
        public const string Metin = "1.0.6";
    }
}
