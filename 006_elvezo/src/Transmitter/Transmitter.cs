namespace elvezo.Transmitter
{
    /// <summary>
    /// State of the "elvezo Connect" output: while it is connected, the player mixes to as many
    /// channels as the connection carries instead of the device's speakers.
    /// </summary>
    public static class Transmitter
    {
        /// <summary>Channel count of the connected output (stereo until a connection says otherwise).</summary>
        public static int mChannels = 2;
    }
}
