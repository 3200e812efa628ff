/*
 * Keeps the license server settings in one lazily created shared instance and stores them as XML
 * in the application data folder. The file name is the type name without "Option" plus
 * ".settings", so LicenseServerOption maps to LicenseServer.settings. ReadOptions loads the file
 * through Open, which falls back to a new default instance, and fills in default admin credentials
 * when both are empty. WriteOptions and SaveMainOption both persist MainOption through Save.
 */
using elvezo.Helper;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace elvezo.LLS;

public class ServerOptions
{
    private static ServerOptions _Instance;
    public static ServerOptions Instance
    {
        get
        {
            if (_Instance == null)
            {
                _Instance = new ServerOptions();
            }
            return _Instance;
        }
    }
    public LicenseServerOption MainOption { get; set; }
	public bool isAudioSettingMissed = false;
    /// <summary>
    /// A WriteOptions call made while this is set returns without saving. It is cleared in finally,
    /// so a failed save does not block later ones.
    /// </summary>
    private bool isSaving = false;
    
    public ServerOptions()
    {

    }

	public void ReadOptions(bool alreadyRead = false)
	{
		// With alreadyRead set, MainOption stays as it is.
		if (alreadyRead)
			return;
		try
		{
			MainOption = Open(typeof(LicenseServerOption)) as LicenseServerOption;
			// An exception here, including from an unset AdminName, is only logged, and MainOption
			// keeps whatever Open returned.
			if (MainOption != null && MainOption.AdminName.Length == 0 && MainOption.AdminPassword.Length == 0)
			{
				// Both fields get the value GetHashData returns for "admin", not the plain text.
				MainOption.AdminName = Encryption.GetHashData("admin");
				MainOption.AdminPassword = Encryption.GetHashData("admin");
			}
		}
		catch (Exception ex)
		{
			ServerUtils.ServerLogWrite(LogEventType.Error,"ReadOptions 01 Error: " + ex.Message);
		}

	}
    public void WriteOptions()
    {
        if (isSaving)
        {
            return;
        }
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
    /// Unlike WriteOptions, this skips the isSaving check.
    /// </summary>
    public void SaveMainOption()
    {
        Save(MainOption);
    }

    public Object Open(Type type)
    {
      string sName = type.Name.Replace("Option", "");
      string filename = Path.Combine(elvezo.Helper.Utils.GetAppDataPath(), sName + @".settings");

      if(File.Exists(filename))
      {
          try
          {
							ServerUtils.ServerLogWrite(LogEventType.Information, "settings." + sName + " Loading...");
              // The nested types are passed as extra types so the serializer can handle members of
              // those types.
              XmlSerializer xmlSerializer = new XmlSerializer(type, type.GetNestedTypes());
              using(TextReader rsr = new StreamReader(filename))
              {
                var r = xmlSerializer.Deserialize(rsr);
								ServerUtils.ServerLogWrite(LogEventType.Information,"settings." + sName + " Completed.");
								return r;
              }
            }catch(Exception ex)
            {
								ServerUtils.ServerLogWrite(LogEventType.Information,"settings." + sName + " Error >>> " + ex.Message);
                // An unreadable file is deleted, and the default instance returned below is
                // written over it on the next save.
                File.Delete(filename);
            }
        }
        // The type must live in this assembly and have a parameterless constructor; otherwise this
        // returns null or throws.
        return Assembly.GetExecutingAssembly().CreateInstance(type.FullName);
    }

    public void Save(Object obj)
    {
        // obj must not be null, because GetType would throw before any file is touched.
        Type type = obj.GetType();
        string sName = type.Name.Replace("Option", "");
        string filename = Path.Combine(elvezo.Helper.Utils.GetAppDataPath(), sName + @".settings");

        // Written to a temporary file first, which then replaces the old one, so a failed write
        // keeps the previous settings.
        XmlSerializer xmlSerializer = new XmlSerializer(type, type.GetNestedTypes());
        // A null encoding makes the writer use UTF-8.
        using(XmlTextWriter tsw = new XmlTextWriter(filename + ".tmp", null))
        {   
            tsw.Formatting  =System.Xml.Formatting.Indented;
            xmlSerializer.Serialize(tsw, obj);
        }
        File.Move(filename + ".tmp", filename, true);
    }
}
