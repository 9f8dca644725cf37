/*
 * Holds the version text that Main writes into the log at startup, that the window and the
 * update balloon show, and that web requests send in their user agent.
 */
namespace DPIKalkan
{
    public static class Surum
    {
        public const string Metin = "1.0.6";
    }
}
