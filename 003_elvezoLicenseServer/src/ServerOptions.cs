/*
 * Holds one process-wide LicenseServerOption that is stored as XML in a ".settings" file under the
 * app data path. The file name is the type name with "Option" removed, so LicenseServerOption maps
 * to LicenseServer.settings. ReadOptions loads it through Open, which deletes an unreadable file
 * and falls back to a freshly created instance. WriteOptions and SaveMainOption serialize
 * MainOption through Save, which writes a temporary file and then swaps it in, so ReadOptions must
 * run first because MainOption starts out null.
 */
using elvezo.LicenseServer;
using elvezo.Helper;
using System;
using System.IO;
using System.Reflection;
using System.Management;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security;

namespace elvezo.LicenseServer
{
    public class ServerOptions
    {
        /// <summary>
        /// Created lazily on the first Instance access.
        /// </summary>
        private static ServerOptions _Instance = null;
        public LicenseServerOption MainOption { get; set; }
        public bool isAudioSettingMissed = false;

        public static ServerOptions Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new ServerOptions();

                return _Instance;
            }
        }

        public ServerOptions()
        {
        }

        /// <summary>
        /// With alreadyRead set to true, the method returns without touching MainOption.
        /// </summary>
        public void ReadOptions(bool alreadyRead = false)
        {
            if (alreadyRead == true)
                return;

            try
            {
                MainOption = this.Open(typeof(LicenseServerOption)) as LicenseServerOption;

                if (MainOption != null)
                {
                    // When both admin fields are empty, both are set to
                    // Encryption.GetHashData("admin"). The change stays in memory until the next
                    // save.
                    if (MainOption.AdminName.Length == 0 && MainOption.AdminPassword.Length == 0)
                    {
                        MainOption.AdminName = Encryption.GetHashData("admin");
                        MainOption.AdminPassword = Encryption.GetHashData("admin");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // If Open throws, the error is logged and MainOption keeps its previous value.
                ServerUtils.ServerLogWrite(LogEventType.Error, "ReadOptions 01 Error: " + ex.Message);
            }
        }

        private bool isSaving = false;
        public void WriteOptions()
        {
            // Guards against re-entry while Save is running; isSaving is cleared even when Save
            // throws.
            if (isSaving == true)
                return;

            isSaving = true;

            try
            {
                Save(MainOption);
            }
            finally
            {
                isSaving = false;
            }
        }

        /// <summary>
        /// Unlike WriteOptions, this save has no re-entry guard.
        /// </summary>
        public void SaveMainOption()
        {
            Save(MainOption);
        }

        public object Open(System.Type type)
        {
            // Replace removes every "Option" in the type name, not only a trailing one.
            string filename = type.Name.Replace("Option", "");
            string path = Path.Combine(Utils.GetAppDataPath(), filename + ".settings");
            
            if (File.Exists(path))
            {
                try
                {
                    ServerUtils.ServerLogWrite(LogEventType.Info, "settings." + filename + " Loading...");
                    // Nested types are passed as extra types so the serializer can handle members
                    // of those types.
                    XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());
                    using (TextReader tr = new StreamReader(path) as TextReader)
                    {
                        object obj = serializer.Deserialize(tr);
                        ServerUtils.ServerLogWrite(LogEventType.Info, "settings." + filename + " Completed.");
                        return obj;
                    }
                }
                catch (System.Exception ex)
                {
                    ServerUtils.ServerLogWrite(LogEventType.Info, "settings." + filename + " Error >>> " + ex.Message);
                    // The unreadable file is deleted and control falls through to create a default
                    // instance.
                    File.Delete(path);
                }
            }

            // CreateInstance returns null when the executing assembly has no type with this full
            // name.
            return Assembly.GetExecutingAssembly().CreateInstance(type.FullName);
        }

        public void Save(object obj)
        {
            // The runtime type decides the file name, so any object saved here goes to a file
            // named after its own type.
            Type type = obj.GetType();
            string filename = type.Name.Replace("Option", "");
            string path = Path.Combine(Utils.GetAppDataPath(), filename + ".settings");
            // The settings are written to a temporary file first and only then replace the old
            // file, so a failed write keeps the previous settings.
            string tmpPath = path + ".tmp";

            XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());
            // With a null encoding, XmlTextWriter writes UTF-8.
            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(tmpPath, null))
            {
                xmlTextWriter.Formatting = Formatting.Indented;
                serializer.Serialize(xmlTextWriter, obj);
            }

            if (File.Exists(path))
            {
                // Replaces the existing file with no backup copy; on the first save there is no
                // target yet, so the temporary file is moved instead.
                File.Replace(tmpPath, path, null);
            }
            else
            {
                File.Move(tmpPath, path);
            }
        }

    }
}
