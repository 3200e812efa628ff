/*
 * Static helpers that read or write one named value under a subkey of a given parent registry key,
 * passing the result back through a ref parameter. Errors are not thrown to the caller; they are
 * logged and Value is set to null instead.
 */
using System;
using Microsoft.Win32;
using elvezo.Helper;

public class Win32Registry
{
    public static void ReadRegistry(RegistryKey ParentKey, string SubKey, string ValueName, ref object Value)
    {
        try
        {
            RegistryKey key = ParentKey.OpenSubKey(SubKey, false);
            if (key == null)
            {
                // A missing subkey is raised so it reaches the same catch as other errors, which
                // logs it and nulls Value.
                throw new Exception("The registry key doesn't exist");
            }
            using (key)
            {
                Value = key.GetValue(ValueName);
            }
        }
        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.Error, "ReadRegistry" + e.Message);
            Value = null;
        }
    }

    public static void WriteRegistry(RegistryKey ParentKey, string SubKey, string ValueName, ref object Value)
    {
        try
        {
            // The subkey is opened writable; if it does not exist, CreateSubKey makes it.
            RegistryKey key = ParentKey.OpenSubKey(SubKey, true);
            if (key == null)
            {
                key = ParentKey.CreateSubKey(SubKey);
            }
            using (key)
            {
                key.SetValue(ValueName, Value);
            }
        }
        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.Error, "WriteRegistry" + e.Message);
            // Nulling Value lets a caller check after the call whether the write failed.
            Value = null;
        }
    }

    public Win32Registry()
    {
    }
}
