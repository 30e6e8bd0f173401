/// <summary>
/// The capture core's command-line words and messages, kept as hidden strings. Their store is not
/// part of this source, so every accessor says so instead of answering.
/// </summary>
internal static class ProtectedStrings
{
    /// <summary>
    /// Declared to return string so that each accessor can be a one-line expression body, but it
    /// always throws. The message names the accessor through nameof, e.g. calling DurationSwitch
    /// throws NotSupportedException with "Hidden string DurationSwitch is not available".
    /// </summary>
    internal static string Unavailable(string name) => throw new NotSupportedException($"Hidden string {name} is not available: its store is not part of this source.");

    /// <summary>
    /// This accessor and every other accessor in this class take no arguments and forward their own
    /// name to Unavailable, so calling any of them throws at once and never yields a string.
    /// </summary>
    public static string AlternateBackendName() => Unavailable(nameof(AlternateBackendName));
    public static string BackendSwitch() => Unavailable(nameof(BackendSwitch));
    public static string BackfillRequirementsMessage() => Unavailable(nameof(BackfillRequirementsMessage));
    public static string DefaultCaptureFileName() => Unavailable(nameof(DefaultCaptureFileName));
    public static string DefaultProbeFileName() => Unavailable(nameof(DefaultProbeFileName));
    public static string DurationSwitch() => Unavailable(nameof(DurationSwitch));
    public static string GameFolderSwitch() => Unavailable(nameof(GameFolderSwitch));
    public static string HelpSwitch() => Unavailable(nameof(HelpSwitch));
    public static string InterfaceSwitch() => Unavailable(nameof(InterfaceSwitch));
    public static string InvalidModeMessage() => Unavailable(nameof(InvalidModeMessage));
    public static string KeepDisengagementSwitch() => Unavailable(nameof(KeepDisengagementSwitch));
    public static string ListSwitch() => Unavailable(nameof(ListSwitch));
    public static string LocalPlayerSwitch() => Unavailable(nameof(LocalPlayerSwitch));
    public static string ModeSwitch() => Unavailable(nameof(ModeSwitch));
    public static string OutputSwitch() => Unavailable(nameof(OutputSwitch));
    public static string PostPvpSwitch() => Unavailable(nameof(PostPvpSwitch));
    public static string PrePvpSwitch() => Unavailable(nameof(PrePvpSwitch));
    public static string PredictiveVideoSwitch() => Unavailable(nameof(PredictiveVideoSwitch));
    public static string ProbeOutputSwitch() => Unavailable(nameof(ProbeOutputSwitch));
    public static string PvpVideoOutputSwitch() => Unavailable(nameof(PvpVideoOutputSwitch));
    public static string SessionManifestSwitch() => Unavailable(nameof(SessionManifestSwitch));
    public static string StopFileSwitch() => Unavailable(nameof(StopFileSwitch));
    public static string UnknownArgumentPrefix() => Unavailable(nameof(UnknownArgumentPrefix));
    /// <summary>
    /// Like the switch and message accessors, this one gives a caller no text; the
    /// NotSupportedException passes to whoever asked for it.
    /// </summary>
    public static string UsageText() => Unavailable(nameof(UsageText));
    public static string VideoOutputSwitch() => Unavailable(nameof(VideoOutputSwitch));
    public static string VideoRamSwitch() => Unavailable(nameof(VideoRamSwitch));
    public static string VideoSegmentSwitch() => Unavailable(nameof(VideoSegmentSwitch));
    /// <summary>
    /// The value accessors behave the same way: they throw rather than return a value.
    /// </summary>
    public static string VideoStartEnemyValue() => Unavailable(nameof(VideoStartEnemyValue));
    public static string VideoStartOtherValue() => Unavailable(nameof(VideoStartOtherValue));
    public static string VideoStartSwitch() => Unavailable(nameof(VideoStartSwitch));
    public static string VideoTempSwitch() => Unavailable(nameof(VideoTempSwitch));
}

namespace ja
{
    /// <summary>
    /// The game-data file, element and attribute names the catalogs read, kept as hidden strings.
    /// Their store is not part of this source, so every accessor says so instead of answering.
    /// </summary>
    internal static class ng
    {
        /// <summary>
        /// Forwards to ProtectedStrings.Unavailable, so a failure here has the same exception type
        /// and message form as a failure in that class, naming the accessor called here.
        /// </summary>
        private static string Unavailable(string name) => ProtectedStrings.Unavailable(name);

            /// <summary>
            /// Every accessor in this class passes its own name through nameof, so the exception
            /// message names the accessor that was called, such as DG or hz.
            /// </summary>
            public static string DG() => Unavailable(nameof(DG));
        public static string DI() => Unavailable(nameof(DI));
        public static string DJ() => Unavailable(nameof(DJ));
        public static string DM() => Unavailable(nameof(DM));
        public static string DN() => Unavailable(nameof(DN));
        public static string DO() => Unavailable(nameof(DO));
        public static string DP() => Unavailable(nameof(DP));
        public static string DQ() => Unavailable(nameof(DQ));
        public static string DR() => Unavailable(nameof(DR));
        public static string DS() => Unavailable(nameof(DS));
        public static string DU() => Unavailable(nameof(DU));
        public static string DV() => Unavailable(nameof(DV));
        public static string DX() => Unavailable(nameof(DX));
        public static string Df() => Unavailable(nameof(Df));
        public static string Dh() => Unavailable(nameof(Dh));
        public static string Di() => Unavailable(nameof(Di));
        public static string Dj() => Unavailable(nameof(Dj));
        public static string Dl() => Unavailable(nameof(Dl));
        public static string Dm() => Unavailable(nameof(Dm));
        public static string Dn() => Unavailable(nameof(Dn));
        public static string Dp() => Unavailable(nameof(Dp));
        public static string Dq() => Unavailable(nameof(Dq));
        public static string Dr() => Unavailable(nameof(Dr));
        public static string Du() => Unavailable(nameof(Du));
        public static string Dv() => Unavailable(nameof(Dv));
        public static string IA() => Unavailable(nameof(IA));
        public static string bs() => Unavailable(nameof(bs));
        public static string ck() => Unavailable(nameof(ck));
        public static string hW() => Unavailable(nameof(hW));
        public static string hX() => Unavailable(nameof(hX));
        public static string hY() => Unavailable(nameof(hY));
        public static string hZ() => Unavailable(nameof(hZ));
        public static string hw() => Unavailable(nameof(hw));
        public static string hx() => Unavailable(nameof(hx));
        public static string hy() => Unavailable(nameof(hy));
        public static string hz() => Unavailable(nameof(hz));
    }
}
