using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PixRegistryAccess
{
    /// <summary>
    /// The registry roots the code uses. On Windows they are the system registry; elsewhere a
    /// store of folders (one a key) with a values.json file each, under RegistryKey.StoreDir.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// These roots are built once, on first use of Registry. A later change to
        /// TORRARIO_REGISTRY does not move them.
        /// </summary>
        public static readonly RegistryKey LocalMachine = RegistryKey.Root("HKEY_LOCAL_MACHINE", "LocalMachine");
        /// <summary>
        /// Off Windows each user gets their own folder, CurrentUser/&lt;user name&gt;.
        /// </summary>
        public static readonly RegistryKey CurrentUser = RegistryKey.Root("HKEY_CURRENT_USER", Path.Combine("CurrentUser", Environment.UserName));
        public static readonly RegistryKey Users = RegistryKey.Root("HKEY_USERS", "Users");
    }

    /// <summary>
    /// A registry key with the Microsoft.Win32.RegistryKey members the code calls. Off Windows
    /// every read goes to the files, so a value written by one process is read by the next.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        /// <summary>
        /// Environment variable that names the store's folder off Windows.
        /// </summary>
        public const string StoreVariable = "TORRARIO_REGISTRY";
        private const string ValuesFile = "values.json";

        private readonly Microsoft.Win32.RegistryKey win;
        private readonly string dir;
        private readonly bool writable;

        public string Name { get; private set; }

        public static string StoreDir
        {
            get
            {
                // Read on every call, unlike the roots, which keep the folder chosen at first use.
                string dir = Environment.GetEnvironmentVariable(StoreVariable);
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrario.net", "Registry");
                return dir;
            }
        }

        private static bool IsWindows
        {
            // Only Win32NT uses the system registry; every other platform uses the file store.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        private RegistryKey(string name, Microsoft.Win32.RegistryKey win, string dir, bool writable)
        {
            Name = name;
            this.win = win;
            this.dir = dir;
            this.writable = writable;
        }

        internal static RegistryKey Root(string name, string folder)
        {
            if (IsWindows)
            {
                // Any name other than these two maps to Users.
                Microsoft.Win32.RegistryKey root = name == "HKEY_LOCAL_MACHINE" ? Microsoft.Win32.Registry.LocalMachine
                    : name == "HKEY_CURRENT_USER" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.Users;
                // On Windows the system enforces write rights; writable is checked only in the
                // file branches.
                return new RegistryKey(name, root, null, true);
            }
            return new RegistryKey(name, null, Path.Combine(StoreDir, folder), true);
        }

        private static string[] Segments(string subKey)
        {
            // Both separators count and empty parts are dropped, so "A\\\\B/" gives ["A","B"].
            // Null or "" gives no segments, which means the key itself.
            return (subKey ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Finds (or creates) the folder of a subkey; names are matched without regard to case.
        private string Resolve(string subKey, bool create)
        {
            string path = dir;
            foreach (string segment in Segments(subKey))
            {
                // The first folder that matches regardless of case wins, even if a case-sensitive
                // file system holds several.
                string found = Directory.Exists(path)
                    ? Directory.GetDirectories(path).FirstOrDefault(d => string.Equals(Path.GetFileName(d), segment, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (found == null)
                {
                    if (!create)
                        return null;
                    // A new folder takes the segment's casing as given.
                    found = Path.Combine(path, segment);
                    Directory.CreateDirectory(found);
                }
                path = found;
            }
            // With no segments the loop is skipped, so this creates the key's own folder.
            if (create)
                Directory.CreateDirectory(path);
            return Directory.Exists(path) ? path : null;
        }

        private RegistryKey Child(string subKey, string path, bool canWrite)
        {
            // The name uses the requested segments, not the casing of the folders on disk.
            string name = Name;
            foreach (string segment in Segments(subKey))
                name += "\\" + segment;
            // A missing key yields null, as OpenSubKey does on Windows.
            return path == null ? null : new RegistryKey(name, null, path, canWrite);
        }

        private static RegistryKey Wrap(Microsoft.Win32.RegistryKey key, bool canWrite)
        {
            return key == null ? null : new RegistryKey(key.Name, key, null, canWrite);
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            if (win != null)
                return Wrap(win.OpenSubKey(name, writable), writable);
            return Child(name, Resolve(name, false), writable);
        }

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            // Only ReadWriteSubTree allows writes; Default and ReadSubTree open read-only in the
            // file store.
            bool canWrite = permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree;
            if (win != null)
                return Wrap(win.OpenSubKey(name, permissionCheck), canWrite);
            return Child(name, Resolve(name, false), canWrite);
        }

        public RegistryKey CreateSubKey(string name)
        {
            if (win != null)
                return Wrap(win.CreateSubKey(name), true);
            // Only the parent must be writable. The new child is always writable.
            CheckWritable();
            return Child(name, Resolve(name, true), true);
        }

        public RegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            if (win != null)
                return Wrap(win.CreateSubKey(name, permissionCheck), true);
            // Off Windows permissionCheck has no effect.
            return CreateSubKey(name);
        }

        public object GetValue(string name)
        {
            return GetValue(name, null);
        }

        public object GetValue(string name, object defaultValue)
        {
            if (win != null)
                return win.GetValue(name, defaultValue);
            // The file is read on every call, so values written by another process are seen at
            // once.
            JObject entry = Find(ReadValues(dir), name);
            if (entry == null)
                return defaultValue;
            return FromJson(entry);
        }

        public RegistryValueKind GetValueKind(string name)
        {
            if (win != null)
                return win.GetValueKind(name);
            JObject entry = Find(ReadValues(dir), name);
            if (entry == null)
                throw new IOException("The specified registry value does not exist: " + name);
            return (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), (string)entry["kind"]);
        }

        public void SetValue(string name, object value)
        {
            // Unknown leaves the kind to be inferred from the value's type.
            SetValue(name, value, RegistryValueKind.Unknown);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (win != null)
            {
                if (valueKind == RegistryValueKind.Unknown)
                    win.SetValue(name, value);
                else
                    win.SetValue(name, value, valueKind);
                return;
            }
            // Null is rejected before anything is written.
            if (value == null)
                throw new ArgumentNullException("value");
            CheckWritable();
            JObject entry = ToJson(value, valueKind);
            Update(values =>
            {
                // A match is removed regardless of case, so writing "Foo" replaces "foo" and the
                // stored name takes the new casing. A null name means "".
                JProperty old = values.Properties().FirstOrDefault(p => string.Equals(p.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (old != null)
                    old.Remove();
                values[name ?? string.Empty] = entry;
            });
        }

        public void DeleteValue(string name)
        {
            DeleteValue(name, true);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            if (win != null)
            {
                win.DeleteValue(name, throwOnMissingValue);
                return;
            }
            CheckWritable();
            // Update runs the change before returning, so found is set by the time it is tested.
            bool found = false;
            Update(values =>
            {
                JProperty old = values.Properties().FirstOrDefault(p => string.Equals(p.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (old != null)
                {
                    old.Remove();
                    found = true;
                }
            });
            // values.json has already been rewritten even when nothing matched.
            if (!found && throwOnMissingValue)
                throw new ArgumentException("No value exists with that name: " + name);
        }

        public void DeleteSubKey(string subkey)
        {
            DeleteSubKey(subkey, true);
        }

        public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
        {
            if (win != null)
            {
                win.DeleteSubKey(subkey, throwOnMissingSubKey);
                return;
            }
            string path = Resolve(subkey, false);
            // Non-recursive delete: any child folder refuses, otherwise it falls through to the
            // tree delete.
            if (path != null && Directory.GetDirectories(path).Length > 0)
                throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
            DeleteSubKeyTree(subkey, throwOnMissingSubKey);
        }

        public void DeleteSubKeyTree(string subkey)
        {
            DeleteSubKeyTree(subkey, true);
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            if (win != null)
            {
                win.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
                return;
            }
            CheckWritable();
            string path = Resolve(subkey, false);
            if (path == null)
            {
                if (throwOnMissingSubKey)
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist: " + subkey);
                return;
            }
            // This also removes the key's values.json and lock file.
            Directory.Delete(path, true);
        }

        public string[] GetSubKeyNames()
        {
            if (win != null)
                return win.GetSubKeyNames();
            // Names come from the folders on disk, with their casing.
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public string[] GetValueNames()
        {
            if (win != null)
                return win.GetValueNames();
            // A key with no values.json has no values.
            return ReadValues(dir).Properties().Select(p => p.Name).ToArray();
        }

        public int SubKeyCount
        {
            get { return win != null ? win.SubKeyCount : GetSubKeyNames().Length; }
        }

        public int ValueCount
        {
            get { return win != null ? win.ValueCount : GetValueNames().Length; }
        }

        public void SetAccessControl(System.Security.AccessControl.RegistrySecurity registrySecurity)
        {
            win.SetAccessControl(registrySecurity);
        }

        public void Flush()
        {
            // The file store writes every change at once, so there is nothing to flush.
            if (win != null)
                win.Flush();
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            // File keys hold no open handles; the lock is released inside Update.
            if (win != null)
                win.Dispose();
        }

        public override string ToString()
        {
            return Name;
        }

        private void CheckWritable()
        {
            if (!writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }

        private static JObject Find(JObject values, string name)
        {
            JProperty p = values.Properties().FirstOrDefault(x => string.Equals(x.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            return p == null ? null : p.Value as JObject;
        }

        private static JObject ReadValues(string path)
        {
            string file = Path.Combine(path, ValuesFile);
            // This read takes no lock, so it can meet a file that is being copied. Up to 52 tries,
            // 20 ms apart (about 1 s), then the IOException is rethrown. Parse errors are not
            // retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                }
                catch (IOException)
                {
                    if (attempt > 50)
                        throw;
                    Thread.Sleep(20);
                }
            }
        }

        // Read, change and write the key's values under a lock that other processes honour too.
        private void Update(Action<JObject> change)
        {
            // Created first so the lock file can exist for a key whose folder does not exist yet.
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, ValuesFile);
            // FileShare.None keeps other writers, in any process, waiting in Lock until this block
            // ends. The lock file is never deleted.
            using (FileStream lockFile = Lock(file + ".lock"))
            {
                // Re-read under the lock so a change made meanwhile by another writer is not lost.
                JObject values = ReadValues(dir);
                change(values);
                string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Writing to a temporary file first means a failed write never truncates
                // values.json.
                File.WriteAllText(temp, values.ToString(Formatting.Indented));
                File.Copy(temp, file, true);
                File.Delete(temp);
            }
        }

        private static FileStream Lock(string lockPath)
        {
            // Up to 252 tries, 20 ms apart (about 5 s), before the IOException is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (attempt > 250)
                        throw;
                    Thread.Sleep(20);
                }
            }
        }

        private static JObject ToJson(object value, RegistryValueKind kind)
        {
            // Only int, string[] and byte[] are recognised. A long with no kind, e.g. 5L, is
            // stored as the String "5".
            if (kind == RegistryValueKind.Unknown)
                kind = value is int ? RegistryValueKind.DWord
                    : value is string[] ? RegistryValueKind.MultiString
                    : value is byte[] ? RegistryValueKind.Binary
                    : RegistryValueKind.String;
            JToken data;
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    // Convert throws OverflowException for out-of-range numbers and
                    // FormatException for non-numeric strings.
                    data = Convert.ToInt32(value);
                    break;
                case RegistryValueKind.QWord:
                    data = Convert.ToInt64(value);
                    break;
                case RegistryValueKind.MultiString:
                    data = new JArray(((string[])value).Cast<object>().ToArray());
                    break;
                case RegistryValueKind.Binary:
                    data = Convert.ToBase64String((byte[])value);
                    break;
                default:
                    // ExpandString is stored unexpanded; variables are expanded on each read.
                    data = value.ToString();
                    break;
            }
            return new JObject { { "kind", kind.ToString() }, { "value", data } };
        }

        private static object FromJson(JObject entry)
        {
            RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), (string)entry["kind"]);
            JToken data = entry["value"];
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    return (int)data;
                case RegistryValueKind.QWord:
                    return (long)data;
                case RegistryValueKind.MultiString:
                    return data.Select(t => (string)t).ToArray();
                case RegistryValueKind.Binary:
                    return Convert.FromBase64String((string)data);
                case RegistryValueKind.ExpandString:
                    // Expansion uses the reading process's environment.
                    return Environment.ExpandEnvironmentVariables((string)data);
                default:
                    return (string)data;
            }
        }

        // The older generation ran on Mono, whose file registry keeps LocalMachine under
        // MONO_REGISTRY_PATH (default /etc/mono/registry) as folders with a values.xml each.
        private static string OldLocalMachine
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
                return Path.Combine(string.IsNullOrEmpty(root) ? "/etc/mono/registry" : root, "LocalMachine");
            }
        }

        private static string MigratedMark
        {
            // Only the existence of this file counts; its content is not read.
            get { return Path.Combine(StoreDir, "migrated"); }
        }

        /// <summary>
        /// True off Windows when the old Mono registry holds values that were not migrated yet.
        /// </summary>
        public static bool CanMigrateFromOldRegistry()
        {
            if (IsWindows || File.Exists(MigratedMark) || !Directory.Exists(OldLocalMachine))
                return false;
            return Directory.GetFiles(OldLocalMachine, "values.xml", SearchOption.AllDirectories).Length > 0;
        }

        /// <summary>
        /// Copies every key and value of the old Mono registry's LocalMachine into this store.
        /// </summary>
        public static bool MigrateFromOldRegistry()
        {
            try
            {
                foreach (string file in Directory.GetFiles(OldLocalMachine, "values.xml", SearchOption.AllDirectories))
                {
                    // This is the folder path after the LocalMachine root, e.g.
                    // ".../LocalMachine/Software/X/values.xml" gives "/Software/X". Segments drops
                    // the leading separator, and a values.xml in the root itself gives "", meaning
                    // LocalMachine.
                    string subKey = Path.GetDirectoryName(file).Substring(OldLocalMachine.Length);
                    RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey);
                    foreach (XElement v in XDocument.Load(file).Root.Elements("value"))
                    {
                        string name = (string)v.Attribute("name");
                        switch ((string)v.Attribute("type"))
                        {
                            case "int":
                                key.SetValue(name, int.Parse(v.Value), RegistryValueKind.DWord);
                                break;
                            case "qword":
                                key.SetValue(name, long.Parse(v.Value), RegistryValueKind.QWord);
                                break;
                            case "bytearray":
                                key.SetValue(name, Convert.FromBase64String(v.Value), RegistryValueKind.Binary);
                                break;
                            case "string-array":
                                key.SetValue(name, v.Elements("string").Select(s => s.Value).ToArray(), RegistryValueKind.MultiString);
                                break;
                            case "expand":
                                key.SetValue(name, v.Value, RegistryValueKind.ExpandString);
                                break;
                            // Types not handled above are stored as String.
                            default:
                                key.SetValue(name, v.Value, RegistryValueKind.String);
                                break;
                        }
                    }
                }
                // The mark is written only after every file has been copied. After a failure the
                // next run copies everything again, and SetValue overwrites what is already there.
                File.WriteAllText(MigratedMark, DateTime.Now.ToString("o"));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false. Values copied before it stay in the
                // store.
                SimpleLog.Log.Error("RegistryMigration: {0}", ex.Message);
                return false;
            }
        }
    }
}
