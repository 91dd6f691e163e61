/*
 * Runs only when started with exactly "/service" and a configuration path. It checks that the file
 * exists, installs a handler that logs unhandled exceptions and exits with code 1, and makes the
 * Wireguard subfolder of the base directory current. It then preloads tunnel.dll and wireguard.dll
 * and passes the path to the native tunnel service. A failed step is logged and ends Main.
 */
using System;
using System.IO;
using NLog;
using WinClient.Common;
using WinClient.Wireguard.Service.Helpers;

namespace WinClient.Wireguard.Service
{
	public static class Program
	{
		private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

		private static string _configPath;

		private static bool LoadLibrary(string name)
		{
			try
			{
				if (NativeMethods.LoadLibrary(name) == IntPtr.Zero)
				{
					_logger.Warn($"Unable to load {name}");
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e);
				return false;
			}
		}

		private static bool Connect()
		{
			try
			{
				if (!NativeMethods.WireGuardTunnelService(_configPath))
				{
					_logger.Warn("Wireguard tunnel connect failed");
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e);
				return false;
			}
		}

		private static void Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "/service")
			{
				_configPath = args[1];
				if (!File.Exists(_configPath))
				{
					_logger.Warn($"File not found {_configPath}");
					return;
				}

				AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandle;

				var workFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wireguard");
				// LoadLibrary resolves bare names partly through the current directory, so this
				// must come before the loads below.
				Directory.SetCurrentDirectory(workFolder);
				_logger.Trace($"Current library folder: {workFolder}");

				// wireguard.dll is tried only if tunnel.dll loaded, because || short-circuits.
				if (!LoadLibrary("tunnel.dll") || !LoadLibrary("wireguard.dll"))
				{
					return;
				}

				try
				{
					Connect();
				}
				catch (Exception e)
				{
					_logger.Error(e);
				}
			} else
			{
				Console.WriteLine("Application must working as Windows service");
			}
		}

		private static void UnhandledExceptionHandle(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				// A thrown object that is not an Exception makes this cast fail, but the finally
				// block still exits the process.
				Exception ex = (Exception)e.ExceptionObject;
				if (ex != null)
				{
					_logger.Error(ex);
				}
			}
			finally
			{
				Environment.Exit(1);
			}
		}
	}
}
