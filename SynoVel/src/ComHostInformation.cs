/*
 * Exposes host identity values through IHostInformation by reading each one straight from the
 * internal HostInformation object, without copying or caching.
 */
namespace SynoVel
{
    public class ComHostInformation : IHostInformation
    {
        #region IHostInformation 成员

        public string HostName
        {
            get { return this.HostInformation.HostName; }
        }

        public string[] CpuIds
        {
            get { return this.HostInformation.CpuIds; }
        }

        public string MainBoardId
        {
            get { return this.HostInformation.MainboardId; }
        }

        public string[] DiskIds
        {
            get { return this.HostInformation.DiskIds; }
        }

        #endregion

        /// <summary>
        /// Must be assigned before any property is read, since every getter dereferences it.
        /// </summary>
        internal HostInformation HostInformation { get; set; }
    }
}
