/*
 * Wraps an internal CrossStampConfig behind ICrossStampConfigure: every property reads and writes
 * the matching member of Config directly, so changes land in that shared object at once.
 */
namespace SynoVel
{
    public class CrossStampConfigure : ICrossStampConfigure
    {
        #region ICrossStampConfigure 成员

        public CrossSignMode Mode
        {
            get
            {
                return Config.Mode;
            }
            set
            {
                Config.Mode = value;
            }
        }

        public double XPercent
        {
            get
            {
                return Config.XPercent;
            }
            set
            {
                Config.XPercent = value;
            }
        }

        public double YPercent
        {
            get
            {
                return Config.YPercent;
            }
            set
            {
                Config.YPercent = value;
            }
        }

        public double FirstPercent
        {
            get
            {
                return Config.FirstPercent;
            }
            set
            {
                Config.FirstPercent = value;
            }
        }

        #endregion

        /// <summary>
        /// Holds a reference, not a copy, and must be set before use: with it null, every property
        /// getter and setter throws NullReferenceException.
        /// </summary>
        internal CrossStampConfig Config { get; set; }
    }
}
