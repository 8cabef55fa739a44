using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZalneRen;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace InstallerUtils {
	public class PersistentRegistry {
		//Function pointers into pixa_printer
		private static Func<string, bool> sendToService;
		private static Func<string, string, bool> sendToClient;
		//Model of what is sent to/from client and service
		public class PersistentRegistryData {
			public PersistentRegistryCmds cmd;
			public int VDIType;
			public string sign;
			public string path;
			public byte[] registryData;
			public PersistentRegistryData() {
				sign = string.Empty;
			}
		}

		//Should be converted to string, just easier to debug this way
		[JsonConverter(typeof(StringEnumConverter))]
		public enum PersistentRegistryCmds {
			StoreData = 1,
			DeleteSubTree = 2,
			RestoreData = 3
		};
		public static void Init(Func<string, bool> _sendToService, Func<string, string, bool> _sendToClient) {
			//This is called from pixa_printer to set the local sendTo {Client|Service} functions
			sendToService = _sendToService;
			sendToClient = _sendToClient;
		}
		private static string getAppPath(int VDIType) {
			//The virtual client generates different PATH_Names depending on type
			var path = string.Empty;
			switch (VDIType) {
				case (int)DefaultValues.VDITypes.VDI_ENABLED:
				case (int)DefaultValues.VDITypes.VDI_ENABLED_UPGRADE:
					//Working directory is user's %APPDATA%
					path = Environment.ExpandEnvironmentVariables("%appdata%");
					break;
				case 999:
					//Working directory is user's %USERPROFILE% + \\AppData\\Roaming
					path = Environment.ExpandEnvironmentVariables("%userprofile%");
					path = Path.Combine(path, @"AppData\Roaming");
					break;
			}
			return path;
		}
		private static RegistryKey getKey(string path) {
			//Just in case...
			if (string.IsNullOrEmpty(path) || !path.StartsWith(DefaultValues.RegPath, StringComparison.OrdinalIgnoreCase)) {
				//Not found
				return null;
			}
			//Service or Console
			RegistryKey _key = null;
			try {
				_key = Registry.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
			}
			catch (Exception ex) {
				Log.Debug("PersistentRegistry: Key not found, Path: {0}, ex: {1}", path, ex.Message);
			}
			if (_key == null) {
				try {
					_key = Registry.LocalMachine.CreateSubKey(path);
				}
				catch (Exception ex) {
					Log.Debug("PersistentRegistry: Key not created, Path: {0}, ex: {1}", path, ex.Message);
				}
			}
			return _key;
		}

		//Convert the byte-array into a PersistentRegistryData model
		//** Assume the unsecure data was unzipped and decrypted ***
		//Return Null on error
		private static PersistentRegistryData convertData(byte[] data) {
			PersistentRegistryData ret = null;
			var jsonStr = string.Empty;
			try {
				jsonStr = Encoding.UTF8.GetString(data);
				ret = JsonConvert.DeserializeObject<PersistentRegistryData>(jsonStr);
			}
			catch (Exception) {
				Log.Error("PersistentRegistry: Decode failed, bytes: {0}, JSON: {1}", data.Length, jsonStr);
			}
			return ret;
		}
		//Only called from pixa_driver (virtual client)
		public static void clientReceive(byte[] dataBytes) {
			//Convert the incoming data
			PersistentRegistryData curData = convertData(dataBytes);
			if (curData == null) {
				return;
			}
			try {
				//Check if valid command
				switch (curData.cmd) {
					case PersistentRegistryCmds.StoreData:
						storeDataClient(curData);
						break;
					case PersistentRegistryCmds.DeleteSubTree:
						DeleteSubKeyTreeClient(curData);
						break;
					case PersistentRegistryCmds.RestoreData:
						var appPath = getAppPath(curData.VDIType);
						if (string.IsNullOrEmpty(appPath)) {
							//some error, this should never happen
							throw (new Exception("No Path"));
						}
						//V1.4.2.2 Only this path for now
						restoreDataClient("torrario", appPath);
						break;
					default:
						Log.Error("PersistentRegistry: clientReceive, unknown type: {0}", curData.cmd);
						break;
				}
			}
			catch (Exception ex) {
				Log.Error("PersistentRegistry: clientReceive, ex: {0}, type: {1}", ex.Message, curData.cmd);
			}
		}
		private static void storeDataClient(PersistentRegistryData data) {
			if (data.registryData.Length < 2) {
				//Ignore bogus data
				return;
			}
			var path = getAppPath(data.VDIType);
			if (string.IsNullOrEmpty(path)) {
				//Not supported - no path
				Log.Error("PersistentRegistry: StoreData, No path");
				return;
			}
			if (!isUnderPath(path, Path.Combine(path, data.path))) {
				//Not supported - outside of working directory
				Log.Error("PersistentRegistry: StoreData, Invalid path: {0}", data.path);
				return;
			}
			//Create needed directory
			var fileName = Path.Combine(path, Path.GetDirectoryName(data.path));
			if (!Directory.Exists(fileName)) {
				try {
					Directory.CreateDirectory(fileName);
				}
				catch (Exception ex) {
					Log.Error("PersistentRegistry: StoreData, Not able to create path: {0}, Ex: {1}", fileName, ex.Message);
					return;
				}
			}
			fileName = Path.Combine(path, data.path);
			File.WriteAllBytes(fileName, data.registryData);
			fileName += ".sec";
			File.WriteAllText(fileName, data.sign);
		}
		public static void DeleteSubKeyTreeClient(PersistentRegistryData data) {
			var path = string.Empty;
			try {
				var appPath = getAppPath(data.VDIType);
				if (string.IsNullOrEmpty(appPath)) {
					//some error, this should never happen
					throw (new Exception("No Path"));
				}
				path = Path.Combine(appPath, data.path);
				if (!isUnderPath(appPath, path)) {
					Log.Error("PersistentRegistry(client): DeleteSubKeyTree, invalid path, {0}", path);
					return;
				}
				if (!Directory.Exists(path)) {
					//Already gone
					Log.Debug("PersistentRegistry(client): DeleteSubKeyTree, path not found, {0}", path);
					return;
				}
				//Get all subfiles & folders
				DirectoryInfo directory = new DirectoryInfo(path);
				foreach (System.IO.FileInfo file in directory.GetFiles()) { 
					file.Delete();
				}
				foreach (System.IO.DirectoryInfo subDirectory in directory.GetDirectories()) {
					subDirectory.Delete(true);
				}
				Directory.Delete(path);
			}
			catch (Exception ex) {
				Log.Error("PersistentRegistry(client): DeleteSubKeyTree, Exception, path: {0}, ex: {1}", path, ex.Message);
			}
		}
		private static bool isUnderPath(string basePath, string path) {
			var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
		private static void restoreDataClient(string path, string appPath) {
			//Do the part of restore that can be done from the waking-up client
			path = Path.Combine(appPath, path);
			Log.Debug("PersistenRegistry, RestoreData: Path: {0}", path);
			//Go through all directories+files, send to Service
			try {
				if (!Directory.Exists(path)) {
					//Do exit
					return;
				}
				//Dig
				if (Directory.GetDirectories(path).Count() > 0) {
					foreach (var item in Directory.GetDirectories(path)) {
						restoreDataClient(item, appPath);
					}
				}
				//When we come here, this is a leaf folder
				var _path = path.Replace(appPath + @"\", "");
				foreach (var item in Directory.GetFiles(path)) {
					if (!item.EndsWith(".sec")) {
						//This is a file, not a signature file
						var reg = File.ReadAllBytes(item);
						PersistentRegistryData _newData = new PersistentRegistryData();
						_newData.cmd = PersistentRegistryCmds.RestoreData;
						_newData.path = Path.Combine(_path, Path.GetFileName(item));
						_newData.VDIType = 0;
						_newData.registryData = reg;
						//See if there is a Signature file
						if (File.Exists(item + ".sec")) {
							_newData.sign = File.ReadAllText(item + ".sec");
						}
						else {
							_newData.sign = null;
						}
						if (sendToService != null) {
							sendToService(JsonConvert.SerializeObject(_newData));
						}
					}
				}
			}
			catch (Exception ex) {
				Log.Debug("PersistenRegistry, RestoreData: ex: {0}, Path: {1}", ex.Message, path);
			}
		}
		//Only called from pixa_printer
		public static void serviceReceive(byte[] dataBytes) {
			RegistryKey _key = null;
			//Convert the incoming data
			PersistentRegistryData curData = convertData(dataBytes);
			if (curData == null) {
				return;
			}
			try {
				if (curData.cmd == PersistentRegistryCmds.RestoreData) {
					if (curData.registryData.Length < 2) {
						//Ignore bogus data (empty base HKLM\torrario\SOFTWARE)
						return;
					}
					//Verify that we trust this data
					var _hash = getHash(DefaultValues.TenantID, curData.path, curData.registryData);
					if (_hash != curData.sign) {
						//Client is not OK
						return;
					}
					//Restore the registry data
					var fileName = Path.GetFileName(curData.path);
					var path = curData.path.Replace(@"torrario\", string.Empty);
					path = Path.GetDirectoryName(path);
					_key = getKey(path);
					if (_key == null) {
						//Not possible to create registry key
						return;
					}
					switch ((RegistryValueKind)curData.registryData[0]) {
						case RegistryValueKind.String:
							var str = Encoding.UTF8.GetString(curData.registryData, 1, curData.registryData.Length - 1);
							_key.SetValue(fileName, str);
							break;
						case RegistryValueKind.DWord:
							var iVal = BitConverter.ToInt32(curData.registryData, 1);
							_key.SetValue(fileName, iVal);
							break;
						case RegistryValueKind.QWord:
							var lVal = BitConverter.ToInt64(curData.registryData, 1);
							_key.SetValue(fileName, lVal);
							break;
						case RegistryValueKind.MultiString:
							//The special case
							List<string> strList = new List<string>();
							//count
							int startOfbyte = 1;
							do {
								var length = curData.registryData[startOfbyte];
								var str1 = Encoding.UTF8.GetString(curData.registryData, startOfbyte + 1, length);
								startOfbyte += length + 1;
								strList.Add(str1);
							}
							while (startOfbyte < curData.registryData.Length);
							_key.SetValue(fileName, strList.ToArray(), RegistryValueKind.MultiString);
							break;
						default:
							//Ignore others
							Log.Error("PersistentRegistry: restore, unknown type: {0}, len: {1}", curData.registryData[0], curData.registryData.Length);
							break;
					}
				}
			}
			catch (Exception ex) {
				Log.Error("PersistentRegistry: restore, Ex: {0} len: {1}", ex.Message, curData.registryData.Length);
			}
			finally {
				if (_key != null) {
					_key.Close();
				}
			}
		}
		public static void SetValue(RegistryKey key, string item, object value, RegistryValueKind format, string _userName = null) {
			byte[] registryData = new byte[0];
			//Always set value at client as well
			key.SetValue(item, value, format);
			//Handle (some) other value types as well
			if (!DefaultValues.runningAsVDI || string.IsNullOrEmpty(_userName)) {
				//Only running at (physical) server - nothing more to do
				return;
			}
			switch (format) {
				case RegistryValueKind.String:
					registryData = Encoding.UTF8.GetBytes((string)value);
					break;
				case RegistryValueKind.DWord:
					if (value.GetType() == typeof(int)) {
						registryData = BitConverter.GetBytes((int)value);
					}
					else {
						//Or already converted from boolean
						registryData = BitConverter.GetBytes((long)value);
					}
					break;
				case RegistryValueKind.QWord:
					if (value == null) {
						value = 0L;
					}
					registryData = BitConverter.GetBytes((long)value);
					break;
				case RegistryValueKind.MultiString:
					if (value == null) {
						value = new string[] { string.Empty };
					}
					//Since not user by Torrario, assume no one else is using it...
					foreach (var item1 in (string[])value) {
						var strByteArray = Encoding.UTF8.GetBytes(item1);
						var length = new byte[1] { (byte)strByteArray.Length };
						registryData = registryData.Concat(length).Concat(strByteArray).ToArray<byte>();
					}
					break;
				default:
					//Unknown - do nothing...
					break;
			}
			PersistentRegistryData _newData = new PersistentRegistryData();
			//Common headers
			_newData.VDIType = (int)DefaultValues.VDIType;
			_newData.cmd = PersistentRegistryCmds.StoreData;
			//Replace path
			_newData.path = key.Name.Replace("HKEY_LOCAL_MACHINE", "torrario");
			_newData.path = Path.Combine(_newData.path, item);
			//Fill array
			byte[] temp = new byte[registryData.Length +1];
			temp[0] = (byte)format;
			Array.Copy(registryData, 0, temp, 1, registryData.Length);
			_newData.registryData = temp;
			_newData.sign = getHash(_userName, _newData.path, _newData.registryData);
			if (sendToClient != null) {
				sendToClient(_userName, JsonConvert.SerializeObject(_newData));
			}
		}
		public static void DeleteSubKeyTreeService(RegistryKey key, string signId, bool deleteRegistry, string _userName = null) {
			if (deleteRegistry) {
				key.DeleteSubKeyTree(signId);
			}
			if (!DefaultValues.runningAsVDI || string.IsNullOrEmpty(_userName)) {
				//Only running at (physical) server - nothing more to do
				return;
			}
			//Running a virtual user, send event to client VM
			PersistentRegistryData _newData = new PersistentRegistryData();
			_newData.cmd = PersistentRegistryCmds.DeleteSubTree;
			_newData.VDIType = (int)DefaultValues.VDIType;
			//Replace path
			_newData.path = key.Name.Replace("HKEY_LOCAL_MACHINE", "torrario");
			_newData.path = Path.Combine(_newData.path, signId);
			_newData.registryData = null;
			if (sendToClient != null) {
				sendToClient(_userName, JsonConvert.SerializeObject(_newData));
			}
		}
		public static void DeleteSubKeyService(RegistryKey key, string signId, string _userName = null) {
			key.DeleteSubKey(signId);
			//Find out if this was a Key or a tree...
			DeleteSubKeyTreeService(key, signId, false, _userName);
		}
		public static void restoreRegistryService(string _userName) {
			if (!DefaultValues.runningAsVDI || string.IsNullOrEmpty(_userName)) {
				//Only running at (physical) server - nothing more to do
				Log.Debug("PersistentRegistry: Restore, Not enabled, or No user: {0}", DefaultValues.runningAsVDI);
				return;
			}
			//Running a virtual user, send event to client VM
			//Empty data to ENFORCE restore in client
			PersistentRegistryData _newData = new PersistentRegistryData();
			_newData.cmd = PersistentRegistryCmds.RestoreData;
			_newData.VDIType = (int)DefaultValues.VDIType;
			//Restore at above path - restore will walk recursively
			//V1.4.2.2 Only agent path
			_newData.path = @"torrario\SOFTWARE";
			//byte[]
			_newData.registryData = new byte[2] { 0, 0 };
			if (sendToClient != null) {
				sendToClient(_userName, JsonConvert.SerializeObject(_newData));
			}
		}
		//----------------------
		//Signature stuff
		//----------------------
		private static string sha256Hex(string x) {
			//Return prop Hex-Signature
			try {
				using (SHA256 SHA256 = System.Security.Cryptography.SHA256.Create()) {
					var bytes = SHA256.ComputeHash(Encoding.UTF8.GetBytes(x));
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < bytes.Length; i++) {
						builder.Append(bytes[i].ToString("X2"));
					}
					return builder.ToString();
				}
			}
			catch (Exception) {
				//Not used anyway
			}
			return string.Empty;
		}
		private static string sha256Hex(byte[] x) {
			//Return prop Hex-Signature
			try {
				using (SHA256 SHA256 = System.Security.Cryptography.SHA256.Create()) {
					var bytes = SHA256.ComputeHash(x);
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < bytes.Length; i++) {
						builder.Append(bytes[i].ToString("X2"));
					}
					return builder.ToString();
				}
			}
			catch (Exception) {
				//Not used anyway
			}
			return string.Empty;
		}
		private static string getHash(string u, string p, byte[] d) {
			//Regenerate signature, from tenant id and path and the raw registry data
			var retHash = string.Empty;
			var allData = string.Empty;
			try {
				//The order of these are crucial
				allData = sha256Hex(DefaultValues.TenantID);
				allData += sha256Hex(p.ToLower());
				allData += sha256Hex(d);
				//Return the ComputeHash
				using (SHA256 sha256 = SHA256.Create()) {
					var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(allData));
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < bytes.Length; i++) {
						builder.Append(bytes[i].ToString("X2"));
					}
					retHash = builder.ToString();
				}
			}
			catch (Exception ex) {
				Log.Error("PersistentRegistry: Error in hash, e: {0}", ex.Message);
			}
			return retHash;
		}
		//V1.4.2.2 Added from old 1.4.x source
		public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName, string userName) {
			//Copy the sub keys
			CopyKey(parentKey, subKeyName, newSubKeyName, userName);
			//Delete the old subkey
			parentKey.DeleteSubKeyTree(subKeyName);
			return true;
		}
		private static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName, string userName) {
			//Create a new subkey
			RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);
			//Open the subkey
			RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);
			// Copy all keys, recursively...
			RecurseCopyKey(sourceKey, destinationKey, userName);
			return true;
		}
		private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey, string userName) {
			// Copy Values
			foreach (string strValueName in sourceKey.GetValueNames()) {
				// Copy Value
				object objValue = sourceKey.GetValue(strValueName);
				RegistryValueKind enmRegistryValueKind = sourceKey.GetValueKind(strValueName);
				SetValue(destinationKey, strValueName, objValue, enmRegistryValueKind, userName);
			}
			// Copy SubKeys
			foreach (string strSubKeyName in sourceKey.GetSubKeyNames()) {
				// Get SubKey
				RegistryKey sourceSubKey = sourceKey.OpenSubKey(strSubKeyName);
				RegistryKey destinationSubKey = destinationKey.CreateSubKey(strSubKeyName);
				RecurseCopyKey(sourceSubKey, destinationSubKey, userName);
			}
		}
	}
}
