// Test helper: starts the built program as a child process in a temporary HOME, as the README's start
// command does, drives it through the stand-in console and collects what the console prints.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ionic.Zip;

namespace StyleGuard.Tests
{
	public sealed class ProgramRunner : IDisposable
	{
		readonly Process process;
		readonly StringBuilder output = new StringBuilder();
		readonly bool ownsHome;
		int mark;

		/// <summary>Starts the program; website defaults to a loopback port where nothing listens.</summary>
		public ProgramRunner(string home = null, string website = null)
		{
			ownsHome = home == null;
			Home = home ?? NewHome();
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + AppPath + "\"")
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				UseShellExecute = false,
				WorkingDirectory = Home
			};
			info.Environment["HOME"] = Home;
			info.Environment.Remove("XDG_CONFIG_HOME");
			info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Home, "tmp")).FullName + "/";
			info.Environment["STYLEGUARD_WEBSITE"] = website ?? "http://127.0.0.1:" + FreePort();
			process = new Process { StartInfo = info };
			process.OutputDataReceived += (sender, e) =>
			{
				lock (output)
				{
					output.Append(e.Data).Append('\n');
					Monitor.PulseAll(output);
				}
			};
			process.Start();
			process.BeginOutputReadLine();
			WaitFor("[console] ready");
		}

		public string Home { get; private set; }

		/// <summary>The user data folder: ApplicationData/PrivoLix/StyleGuard.</summary>
		public string DataRoot
		{
			get { return Path.Combine(Home, ".config", "PrivoLix", "StyleGuard"); }
		}

		public string Log
		{
			get
			{
				using (FileStream fs = new FileStream(Path.Combine(Home, "Documents", "StyleGuardLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					return new StreamReader(fs).ReadToEnd();
				}
			}
		}

		/// <summary>Everything the console printed so far.</summary>
		public string Output
		{
			get { lock (output) { return output.ToString(); } }
		}

		/// <summary>The program's own build output, beside this test project's.</summary>
		static string AppPath
		{
			get
			{
				string testDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
				string framework = Path.GetFileName(testDir);
				string configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
				string root = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", ".."));
				return Path.Combine(root, "src", "bin", configuration, framework, "StyleGuard.dll");
			}
		}

		/// <summary>A new temporary HOME with ~/Documents and no ~/.config.</summary>
		public static string NewHome()
		{
			string home = Path.Combine(Path.GetTempPath(), "sg-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(home, "Documents"));
			return home;
		}

		/// <summary>Starts the program once in home and lets it end; returns the data folder it made.</summary>
		public static string StartOnce(string home)
		{
			using (ProgramRunner first = new ProgramRunner(home))
			{
				Xunit.Assert.True(first.Quit());
				return first.DataRoot;
			}
		}

		/// <summary>Zips dictionary.xml (and license.xml) into a collection file, as the build does.</summary>
		public static string WriteCollection(string path, string dictionary, string license = null, bool encrypt = false)
		{
			using (ZipFile zip = new ZipFile())
			{
				if (encrypt)
				{
					zip.Password = PrivoLix.StyleGuard.Core.StyleGuardSystem.ZipPassword;
				}
				zip.AddEntry("dictionary.xml", dictionary);
				if (license != null)
				{
					zip.AddEntry("license.xml", license);
				}
				zip.Save(path);
			}
			return path;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>Sends one console line; later waits only see what is printed after it.</summary>
		public void Send(string line)
		{
			lock (output)
			{
				mark = output.Length;
			}
			process.StandardInput.WriteLine(line);
			process.StandardInput.Flush();
		}

		/// <summary>Waits until text is printed after the last Send; returns the output from there on.</summary>
		public string WaitFor(string text, int seconds = 30)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			lock (output)
			{
				while (true)
				{
					string since = output.ToString(mark, output.Length - mark);
					if (since.Contains(text))
					{
						return since;
					}
					TimeSpan left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
					{
						throw new TimeoutException(string.Format("\"{0}\" not printed within {1} s. Output:\n{2}", text, seconds, since));
					}
					Monitor.Wait(output, left);
				}
			}
		}

		/// <summary>What the console shows for an object (show ID).</summary>
		public string Show(string id)
		{
			Send("show " + id);
			string since = WaitFor("[/show]");
			int start = since.IndexOf("[show " + id + "]", StringComparison.Ordinal);
			return since.Substring(start, since.IndexOf("[/show]", start, StringComparison.Ordinal) - start);
		}

		/// <summary>Shows an object again until it holds the text (the timers work in the meantime).</summary>
		public string ShowUntil(string id, string text, int seconds = 30)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			string shown = Show(id);
			while (!shown.Contains(text))
			{
				if (DateTime.UtcNow > end)
				{
					throw new TimeoutException(string.Format("{0} never showed \"{1}\":\n{2}", id, text, shown));
				}
				Thread.Sleep(500);
				shown = Show(id);
			}
			return shown;
		}

		/// <summary>Ends the input, as the user closing the console; waits for the program to end.</summary>
		public bool Quit(int seconds = 30)
		{
			try
			{
				process.StandardInput.Close();
			}
			catch (IOException)
			{
			}
			return process.WaitForExit(seconds * 1000);
		}

		public void Dispose()
		{
			if (!process.HasExited)
			{
				process.Kill(true);
				process.WaitForExit();
			}
			process.Dispose();
			if (ownsHome)
			{
				try { Directory.Delete(Home, true); } catch (IOException) { }
			}
		}
	}
}
