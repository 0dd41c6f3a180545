/*
 * Collects a machine fingerprint through WMI: the host name, processor IDs, the first baseboard
 * serial and the physical disk serials. LoadFromSystem fills every property in one pass, and an
 * instance whose value is missing is skipped rather than failing the whole load. Equals and
 * GetHashCode compare contents, checking the two arrays element by element, so two loads on an
 * unchanged machine normally compare equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [Serializable]
    [ComVisible(false)]
    public class HostInformation
    {
        // 通过System.Net.Dns.GetHostName() 获取主机名

        public string HostName { get; set; }

        // Win32_Processor.ProcessorId
        public string[] CpuIds { get; set; }

        // Win32_BaseBoard.SerialNumber
        public string MainboardId { get; set; }

        // Win32_PhysicalMedia.SerialNumber
        public string[] DiskIds { get; set; }

        public void LoadFromSystem()
        {
            HostName = Dns.GetHostName();

            var managementClass = new ManagementClass("Win32_Processor");

            List<string> cpuIds = new List<string>();
            // An instance whose ProcessorId is null throws NullReferenceException at ToString and
            // is left out, so CpuIds may be shorter than the processor count or empty.
            foreach (var obj in managementClass.GetInstances())
            {
                try
                {
                    cpuIds.Add(obj.Properties["ProcessorId"].Value.ToString().Trim());

                }
                catch (NullReferenceException)
                {
                    // ignored
                }
            }

            CpuIds = cpuIds.ToArray();

            managementClass = new ManagementClass("Win32_BaseBoard");
            // Only the first baseboard instance is read. A null serial gives an empty string, and
            // with no instances at all MainboardId keeps its previous value.
            foreach (var o in managementClass.GetInstances())
            {
                try
                {
                    MainboardId = o.Properties["SerialNumber"].Value.ToString().Trim();
                    break;
                }
                catch (NullReferenceException)
                {
                    MainboardId = string.Empty;
                    break;
                }
            }

            managementClass = new ManagementClass("Win32_PhysicalMedia");

            var diskIds = new List<string>();
            foreach (var obj in managementClass.GetInstances())
            {
                try
                {

                    diskIds.Add(obj.Properties["SerialNumber"].Value.ToString().Trim());

                }
                catch (NullReferenceException)
                {
                    // ignored
                }
            }

            DiskIds = diskIds.ToArray();
        }

        public IHostInformation ToComObject()
        {
            // The wrapper holds this same instance, so later changes to these properties show
            // through the COM object.
            return new ComHostInformation { HostInformation = this };
        }

        protected bool Equals(HostInformation other)
        {
            return string.Equals(HostName, other.HostName) &&
                   StructuralComparisons.StructuralEqualityComparer.Equals(CpuIds, other.CpuIds) &&
                   string.Equals(MainboardId, other.MainboardId) &&
                   StructuralComparisons.StructuralEqualityComparer.Equals(DiskIds, other.DiskIds);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The types must match exactly, so a subclass instance never equals a base instance
            // even when all fields agree.
            return obj.GetType() == GetType() && Equals((HostInformation)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (HostName != null ? HostName.GetHashCode() : 0);
                // Each step multiplies by 397 and XORs in the next field's hash, with overflow
                // wrapping inside unchecked; a null field contributes 0, so with HostName and
                // CpuIds both null the running hash is still 0 before MainboardId is mixed in.
                hashCode = (hashCode * 397) ^ (CpuIds != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(CpuIds) : 0);
                hashCode = (hashCode * 397) ^ (MainboardId != null ? MainboardId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DiskIds != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(DiskIds) : 0);
                return hashCode;
            }
        }
    }
}
