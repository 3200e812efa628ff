/*
 * Holds one shared licence object that other licences can be reached through. OriginalLicense
 * holds the underlying licence, the Get methods cast it to a specific subclass, UpdateCertFile
 * records a grace-period value and writes it to the certificate file, and GetFreeLicense loads a
 * FreeLicense when its certificate file exists.
 */
using System;
using System.IO;

namespace elvezo.License
{
    public class OfflineLicense : License
    {
        private static OfflineLicense _Inst = null;
        public static OfflineLicense Instance {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new OfflineLicense();
                    return _Inst;
                }
                return _Inst;
            }
        }
        /// <summary>
        /// Null until assigned. The Get methods below then return null, and they throw
        /// InvalidCastException when it holds a different licence type.
        /// </summary>
        public License OriginalLicense = null;
        public bool IsFromCloud = true;                
        public OfflineLicense()
        {
        }
        public void UpdateCertFile(DateTime grace_period_started)
        {            
            // The given start time is stored as GracePeriodEnd unchanged and then written to the
            // certificate file path.
            GracePeriodEnd = grace_period_started;
            WriteCertKey(GetCertFilePath());
        }
        public FreeLicense GetFreeLicense()
        {
            FreeLicense lic = new FreeLicense();
            // Returns null when the free licence has no certificate file. Scan runs only when the
            // file exists.
            if(File.Exists(lic.GetCertFilePath()) == true)
            {
                lic.Scan();
                return lic;
            }
            return null;
        }

        public CloudLicense GetCloudLicense()
        {
            return (CloudLicense)OriginalLicense;
        }
        public LANLicense GetLANLicense()
        {
            return (LANLicense)OriginalLicense;
        }

        public ChildCloudLicense GetChildCloudLicense()
        {
            return (ChildCloudLicense)OriginalLicense;
        }
    }
}
