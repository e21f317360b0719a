/*
 * Holds this build's version label and sequence number, and the patcher state values.
 */
namespace EvtaLia {
    internal static class BuildVersion {
        public const string Value = "v1.3.3";
        public const long Sequence = 18;
    }

    public enum PatcherState {Unknown, Checking, UpdateAvailable, Updating, Current, Failed}
}
