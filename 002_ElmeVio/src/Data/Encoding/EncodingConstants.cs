namespace ElmeVio.Data.Encoding
{
    public static class EncodingConstants
    {
        /// <summary>
        /// Magnetic stripe track; the number is the track's own number (1 to 3).
        /// </summary>
        public enum TrackNumber
        {
            Track1 = 1,
            Track2 = 2,
            Track3 = 3
        }
    }
}
