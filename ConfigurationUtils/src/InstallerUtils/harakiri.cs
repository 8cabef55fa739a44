using System;
using System.Diagnostics;
using System.Linq;
using ZalneRen;

namespace InstallerUtils {
	public class Harakiri {
		public static void endGame() {
			//run uninstall with silence
			var rootDir = DefaultValues.getRootProgramDir(DefaultValues.RegPath);
			var fileName = System.IO.Path.Combine(rootDir, "unins000.exe");
			using (Process p = new Process()) {
				p.StartInfo.FileName = fileName;
				p.StartInfo.Arguments = "/verysilent";
				p.StartInfo.RedirectStandardOutput = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.Start();
				p.WaitForExit();
			}
			//kill ALL instances of this process, including this one
			var processes = Process.GetProcesses().Where(p => p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName));
			if (processes.Count() > 0) {
				foreach (Process _process in processes) {
					if (_process.Id != Process.GetCurrentProcess().Id) {
						_process.Kill();
					}
				}
				Process.GetCurrentProcess().Kill();
			}
		}
	}
}
