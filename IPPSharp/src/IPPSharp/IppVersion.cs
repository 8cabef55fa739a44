namespace IPPSharp
{
    /// <summary>
    /// IPP Version
    /// </summary>
    public class IPPVersion
    {
        public int Major;
        public int Minor;

        /// <summary>
        /// Default constructor
        /// </summary>
        public IPPVersion(int aMajor, int aMinor) : this()
        {
            Major = aMajor;
            Minor = aMinor;
        }

        public IPPVersion()
        {
            Major = 1;
            Minor = 0;
        }
    }
}
