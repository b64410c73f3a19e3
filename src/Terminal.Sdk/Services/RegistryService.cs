/*
 * Reads and writes named values under one fixed subkey of HKEY_LOCAL_MACHINE in the WOW6432Node
 * branch. Reads never create the subkey and fall back to the caller's default; writes create it
 * when missing. Exceptions are not caught here and reach the caller.
 */
using System;
using Microsoft.Win32;
using Terminal.Sdk.Interfaces;

namespace Terminal.Sdk.Services
{
    public class RegistryService : IRegistryService
    {
        public RegistryService()
        {
        }
        
        public string Read(string key, string value)
        {
            // A stored value that is not a string, such as a DWORD, comes back as null through the
            // as cast.
            return Read(key, (object)value) as string;
        }
        
        public object Read(string key, object value)
        {
            object regestryValue = null;
                
            using (RegistryKey hklm = Registry.LocalMachine)
            {
                using (RegistryKey software = hklm.OpenSubKey(@"SOFTWARE\WOW6432Node\BraleRia\UpdateSystem"))
                {
                    // A missing subkey leaves software null and a missing value makes GetValue
                    // return the default, so both cases yield the caller's default.
                    regestryValue = software?.GetValue(key, value) ?? value;
                    software?.Flush();
                }

                hklm.Flush();
            }
            
            return regestryValue;
        }
        
        public void Write(string key, string value)
        {
            // Stores the text as a REG_SZ value.
            Write(key, value, RegistryValueKind.String);
        }
        
        public void Write(string key, object value, RegistryValueKind kind)
        {
            using (RegistryKey hklm = Registry.LocalMachine)
            {
                // CreateSubKey opens the subkey or creates it, and throws when the process lacks
                // write access to HKEY_LOCAL_MACHINE.
                using (RegistryKey software = hklm.CreateSubKey(@"SOFTWARE\WOW6432Node\BraleRia\UpdateSystem"))
                {
                    software.SetValue(key, value, kind);
                    software.Flush();
                }

                hklm.Flush();
            }
        }
    }
}
