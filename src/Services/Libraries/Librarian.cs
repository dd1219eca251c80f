/*
 * Runs the five media libraries as one unit for Hangfire jobs and answers whether paths lie under
 * configured roots. Maintenance and monitoring start all five libraries at once and wait for every
 * one to finish. Publishing and cache clearing step through the libraries one after another. The
 * path helpers read the current configuration on each call and match by case-insensitive string
 * prefix. Each job has a zero lock timeout, so an overlapping run does not wait for the running
 * one, and a failed run is not retried.
 */
using Alessandria.Extensions;
using Alessandria.Models;
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using static Alessandria.Services.Libraries.BaseLibrary;

namespace Alessandria.Services.Libraries
{
	/// <summary>
	/// The five libraries and the two services come in through the primary constructor. They are
	/// copied into readonly fields so the rest of the class never reassigns them.
	/// </summary>
	public class Librarian(BookLibrary bookLibrary, ComicLibrary comicLibrary, MovieLibrary movieLibrary, MusicLibrary musicLibrary, ShowLibrary showLibrary, ConfigurationService configurationService, WebSocketHub webSocketHub)
	{
		private readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

		private const string _separator = "------------------------------------------------------------------------------------------------";

		private readonly BookLibrary _bookLibrary = bookLibrary;
		private readonly ComicLibrary _comicLibrary = comicLibrary;
		private readonly MovieLibrary _movieLibrary = movieLibrary;
		private readonly MusicLibrary _musicLibrary = musicLibrary;
		private readonly ShowLibrary _showLibrary = showLibrary;

		private readonly ConfigurationService _configurationService = configurationService;
		private readonly WebSocketHub _webSocketHub = webSocketHub;

		/// <summary>
		/// Book chronicle, the written knowledge
		/// </summary>
		internal BookLibrary BookLibrary => _bookLibrary;

		/// <summary>
		/// Comic chronicle, the visual knowledge
		/// </summary>
		internal ComicLibrary ComicLibrary => _comicLibrary;

		/// <summary>
		/// Movie chronicle, the watchable experiences
		/// </summary>
		internal MovieLibrary MovieLibrary => _movieLibrary;

		/// <summary>
		/// Music chronicle, the listenable experiences
		/// </summary>
		internal MusicLibrary MusicLibrary => _musicLibrary;

		/// <summary>
		/// Show chronicle, the televised experiences
		/// </summary>
		internal ShowLibrary ShowLibrary => _showLibrary;

		/// <summary>
		/// All chronicle, the comprehensive collection of human information
		/// </summary>
		internal IEnumerable<BaseLibrary> AllLibraries => [_bookLibrary, _comicLibrary, _movieLibrary, _musicLibrary, _showLibrary];

		/// <summary>
		/// Performs all maintenance on all libraries. Does not publish.
		/// </summary>
		[DisableConcurrentExecution(timeoutInSeconds: 0)]
		[AutomaticRetry(Attempts = 0)]
		public void MaintainAll(PerformContext performContext)
		{
			// Each task starts as soon as it is created, so maintenance is already running before
			// the start banner is logged. Passing forceDeepScan as false keeps the quick scan;
			// publishing has its own job.
			var tasks = new List<Task>() { Task.Run(() => _bookLibrary.Maintain(performContext, forceDeepScan: false)), Task.Run(() => _comicLibrary.Maintain(performContext, forceDeepScan: false)),
										   Task.Run(() => _movieLibrary.Maintain(performContext, forceDeepScan: false)), Task.Run(() => _musicLibrary.Maintain(performContext, forceDeepScan: false)),
										   Task.Run(() => _showLibrary.Maintain(performContext, forceDeepScan: false)) };

			_log.Info(_separator);
			_log.Info("Maintenance started");
			_log.Info(_separator);
			// This blocks the Hangfire worker thread until all five tasks finish. If any task
			// fails, WaitAll throws an AggregateException once all tasks have completed, and the
			// end banner is not logged.
			Task.WaitAll([.. tasks]);
			_log.Info(_separator);
			_log.Info("Maintenance ended");
			_log.Info(_separator);
		}

		/// <summary>
		/// Performs all monitoring on all libraries
		/// </summary>
		[DisableConcurrentExecution(timeoutInSeconds: 0)]
		[AutomaticRetry(Attempts = 0)]
		public async Task MonitorAll(PerformContext performContext)
		{
			// All five monitor tasks are already running before the start banner is written, just
			// as in MaintainAll.
			var tasks = new List<Task>() { Task.Run(_bookLibrary.Monitor), Task.Run(_comicLibrary.Monitor), Task.Run(_movieLibrary.Monitor), Task.Run(_musicLibrary.Monitor), Task.Run(_showLibrary.Monitor) };

			_log.Info(_separator);
			_log.Info("Monitor started");
			_log.Info(_separator);
			// If a monitor fails, the await rethrows its exception after every task has completed,
			// so "Monitor ended" is not logged.
			await Task.WhenAll([.. tasks]);
			_log.Info(_separator);
			_log.Info("Monitor ended");
			_log.Info(_separator);
		}

		/// <summary>
		/// Perform publish on all libraries
		/// </summary>
		[DisableConcurrentExecution(timeoutInSeconds: 0)]
		[AutomaticRetry(Attempts = 0)]
		public void PublishAll(PerformContext performContext)
		{
			_log.Info(_separator);
			_log.Info("PublishAll started");
			_log.Info(_separator);

			// The bar moves 20 points after each library, so reaching 100 means all five
			// published. If a library throws, the libraries after it are not published and the bar
			// stays at the last value set.
			var progressBar = performContext.WriteProgressBar();

			_bookLibrary.Publish(performContext);
			progressBar.SetValue(20);

			_comicLibrary.Publish(performContext);
			progressBar.SetValue(40);

			_movieLibrary.Publish(performContext);
			progressBar.SetValue(60);

			_musicLibrary.Publish(performContext);
			progressBar.SetValue(80);

			_showLibrary.Publish(performContext);
			progressBar.SetValue(100);

			_log.Info(_separator);
			_log.Info("PublishAll ended");
			_log.Info(_separator);
		}

		public bool InALibraryPath(params string[] pathsToCheck)
		{
			// The check starts true, so every path must match; an empty argument list returns
			// true. For example, with a root "/media/books", checking "/media/books/a.epub" and
			// "/tmp/x" gives false, and the loop stops at the second path. The match is a plain
			// prefix, so "/media/booksold" also matches that root.
			bool any = true;
			List<string> libraryPaths = _configurationService.Configuration.Paths.AllLibraryPaths;

			foreach (string pathToCheck in pathsToCheck)
			{
				any &= libraryPaths.Any(o => pathToCheck.StartsWith(o, StringComparison.InvariantCultureIgnoreCase));
				if (!any) { break; }
			}

			return any;
		}

		public string GetLibraryPath(string path)
		{
			List<string> libraryPaths = _configurationService.Configuration.Paths.AllLibraryPaths;

			// Roots are tried in list order and the first prefix match wins. An empty string means
			// the path is under no library root.
			return libraryPaths.FirstOrDefault(o => path.StartsWith(o, StringComparison.InvariantCultureIgnoreCase)) ?? string.Empty;
		}

		public bool InAManagedPath(params string[] pathsToCheck)
		{
			// The same all-must-match rule as InALibraryPath, applied to the managed roots.
			bool any = true;
			List<string> managedPaths = _configurationService.Configuration.Paths.AllManagedPaths;

			foreach (string pathToCheck in pathsToCheck)
			{
				any &= managedPaths.Any(o => pathToCheck.StartsWith(o, StringComparison.InvariantCultureIgnoreCase));
				if (!any) { break; }
			}

			return any;
		}

		public string GetManagedPath(string path)
		{
			List<string> managedPaths = _configurationService.Configuration.Paths.AllManagedPaths;

			// The first managed root in list order that prefixes the path is returned, or an empty
			// string when none does.
			return managedPaths.FirstOrDefault(o => path.StartsWith(o, StringComparison.InvariantCultureIgnoreCase)) ?? string.Empty;
		}

		[DisableConcurrentExecution(timeoutInSeconds: 0)]
		[AutomaticRetry(Attempts = 0)]
		public void ClearVolatileCache(PerformContext performContext)
		{
			_log.Info(_separator);
			_log.Info("ClearVolatileCache started");
			_log.Info(_separator);

			// Libraries are cleared in the order of AllLibraries. An exception from one library
			// skips the ones after it and the end banner.
			foreach (var library in AllLibraries)
			{
				library.ClearVolatileCache();
			}

			_log.Info(_separator);
			_log.Info("ClearVolatileCache ended");
			_log.Info(_separator);
		}
	}
}
