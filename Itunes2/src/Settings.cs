/*
 * Keeps three settings in the LocalMachine registry key Software plus appname. Each get or set
 * opens the key with CreateSubKey, which creates it if absent, touches one value and closes it
 * again.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Itunes2 {
	/// <summary>
	/// Summary description for Settings.
	/// </summary>
	public class Settings {
		static string appname = "WiFiTunes";

		public static string DownloadPath { 
			get { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				string rootpath = (string)reg.GetValue("DownloadPath", "");
				reg.Close();
				// A missing or empty path falls back to the folder of the running assembly's first
				// module.
				if(rootpath == "")
					return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
				else
					return rootpath;
			}
			set { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				reg.SetValue("DownloadPath", value);
				reg.Close();
			}
		}

		public static bool Download { 
			get { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				// A missing value means 0, so downloading is off by default; only a stored 1 reads
				// as true.
				int download = (int)reg.GetValue("Download", 0);
				reg.Close();
				return (download == 1);
			}
			set { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				reg.SetValue("Download", (value ? 1 : 0));
				reg.Close();
			}
		}

		public static bool CacheLibraries { 
			get { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				// A missing value means 1, so caching is on by default.
				int cache = (int)reg.GetValue("CacheLibraries", 1);
				reg.Close();
				return (cache == 1);
			}
			set { 
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + appname);
				reg.SetValue("CacheLibraries", (value ? 1 : 0));
				reg.Close();
			}
		}
	}
}
